// Zoom of the card designer's canvases, for the zoom buttons of CardEditor.razor (CallZoomFunction). The canvases
// belong to card-editor.js, which this imports (the same module instance the page imported).
import { getZoom, setZoom, zoomToFit as fit } from '../card-editor.js';

const STEP = 1.25;

export function zoomIn() {
    setZoom(getZoom() * STEP);
}

export function zoomOut() {
    setZoom(getZoom() / STEP);
}

// percent: e.g. 100 for the card at one screen pixel per card pixel (300 DPI).
export function setZoomLevel(percent) {
    const value = parseFloat(percent);
    if (value > 0) {
        setZoom(value / 100);
    }
}

export function zoomToFit() {
    fit();
}
