// The card designer (CardEditor.razor): one fabric canvas per side of the card, the elements on them and their
// properties, the feature guides of a new card, links from elements to spreadsheet columns, undo, and the design
// file that save() writes and fileOpened() reads back.
//
// Design file:
// { "about": { "format": 1, "version": "<app>", "preview": "data:image/png;base64,...", "type": <CardType>,
//              "portrait": false, "features": <Features> },
//   "front": <side>, "back": <side> | null }
// where <side> is fabric's canvas.toObject() of that side (objects in card pixels at 300 DPI, with the element
// properties in CUSTOM_PROPS) plus "bgFillType" and "bgColors" for its background. The C# adds "spreadsheet" and
// "encoding" at the top level.

const fabric = window.fabric;

export const FORMAT = 1;
const PX_PER_MM = 300 / 25.4;
const PT = 300 / 72;
const CUSTOM_PROPS = ['id', 'name', 'elementType', 'column', 'codeData', 'codeColor', 'fillType', 'gradientColors', 'lockAspect'];
// Element types of barcodes, and the JsBarcode format of each (Code 11 is drawn here).
const BARCODES = { code11: null, code39: 'CODE39', code93: 'CODE93', code128: 'CODE128', ean13: 'EAN13', ean8: 'EAN8', rationalizedCodabar: 'codabar' };
const BARCODE_SAMPLES = { code11: '123-45', code39: 'CODE39', code93: 'CODE93', code128: 'Code 128', ean13: '590123412345', ean8: '9638507', rationalizedCodabar: 'A40156B' };
const LINKABLE = ['Text', 'QRCode', 'PlaceholderImage', ...Object.keys(BARCODES)];

if (fabric) {
    // Positions in the properties are the top-left corner of an element, as in fabric before version 7.
    fabric.BaseFabricObject.ownDefaults.originX = 'left';
    fabric.BaseFabricObject.ownDefaults.originY = 'top';
}

let st = null;
st = newState();

function newState() {
    return {
        dotNetRef: st?.dotNetRef ?? null,
        hubSettings: st?.hubSettings ?? {},
        hubVersion: st?.hubVersion ?? '',
        strings: st?.strings ?? { text: 'Text', shape: 'Shape', image: 'Image', line: 'Line', pen: 'Pen', qrcode: 'QR code', barcode: 'Barcode', polygon: 'Polygon', notLinked: 'Not linked', front: 'Front', backside: 'Back side' },
        features: null,
        cardType: null,
        width: 1013,
        height: 642,
        sides: { front: null, back: null },
        current: 'front',
        zoom: 0.5,
        layout: null,
        undo: [],
        redo: [],
        restoring: false,
        synced: false,
        drawMode: null,
        drawPoints: [],
        drawPreview: null,
        penColor: '#000000',
        penWidth: 8,
        lastFilms: '',
        changeTimer: null,
        root: null,
        listeners: [],
    };
}

// ---------------------------------------------------------------- set-up (called by CardEditor.razor.cs)

export function reset() {
    for (const [target, type, handler] of st?.listeners ?? []) {
        target.removeEventListener(type, handler);
    }
    if (st) {
        removeSideCanvas('front');
        removeSideCanvas('back');
    }
    st = newState();
}

export function setDotNetRef(ref) {
    st.dotNetRef = ref;
}

export function setHUBSettings(json) {
    st.hubSettings = JSON.parse(json) ?? {};
    updateWarnings();
    refreshProperties();
}

export function updateHUBSettings(json) {
    setHUBSettings(json);
}

export function setHUBVersion(version) {
    st.hubVersion = version;
}

export function setLocalisedStrings(json) {
    st.strings = { ...st.strings, ...JSON.parse(json) };
    refreshElementsList();
    refreshColumnButtons();
}

export function setFeatures(json) {
    st.features = JSON.parse(json);
}

// Hooks the editor's inputs and keys to the markup's DOM: property inputs carry data-prop, file inputs their ids.
export function startDesigner() {
    st.root = document.getElementById('card-editor');
    if (!st.root) {
        return;
    }
    listen(st.root, 'change', e => {
        const prop = e.target.dataset?.prop;
        if (prop) {
            setProperty(prop, e.target.type === 'checkbox' ? e.target.checked : e.target.value);
        }
    });
    listen(st.root, 'click', e => {
        const item = e.target.closest('[data-element-id]');
        if (item) {
            selectElement(item.dataset.elementId);
        }
        const column = e.target.closest('[data-column-key]');
        if (column) {
            addLinkedElement(column.dataset.columnKey);
        }
    });
    listen(document.getElementById('image-upload-input'), 'change', e => readImageFile(e.target, url => addImage(url)));
    listen(document.getElementById('bg-image-input'), 'change', e => readImageFile(e.target, url => setBackgroundImage(url)));
    listen(document, 'keydown', onKeyDown);
}

function listen(target, type, handler) {
    if (target) {
        target.addEventListener(type, handler);
        st.listeners.push([target, type, handler]);
    }
}

export function createBlankSides(width, height, cardTypeJson) {
    st.cardType = JSON.parse(cardTypeJson);
    st.width = width;
    st.height = height;
    createSide('front');
    if (st.features?.doubleSided && st.cardType?.allowDoubleSided !== false) {
        createSide('back');
    } else {
        removeSideCanvas('back');
    }
    setSide('front');
    updateWarnings();
}

export function setupFeatures() {
    for (const side of ['front', 'back']) {
        addGuides(side);
    }
}

export function registerBlankCard() {
    st.undo = [snapshot()];
    st.redo = [];
    refreshElementsList();
    reportDyeFilms();
}

export function setupZoom() {
    listen(document.getElementById('canvas-area'), 'wheel', e => {
        if (e.ctrlKey) {
            e.preventDefault();
            setZoom(st.zoom * (e.deltaY < 0 ? 1.1 : 1 / 1.1));
        }
    });
    zoomToFit();
}

// ---------------------------------------------------------------- zoom (also used by modules/zoom.js)

export function getZoom() {
    return st.zoom;
}

export function setZoom(zoom) {
    st.zoom = Math.min(4, Math.max(0.1, zoom));
    for (const side of ['front', 'back']) {
        const c = st.sides[side];
        if (c) {
            c.setDimensions({ width: Math.round(cardW() * st.zoom), height: Math.round(cardH() * st.zoom) });
            c.setZoom(st.zoom);
            c.requestRenderAll();
        }
    }
    const label = document.getElementById('zoom-level');
    if (label) {
        label.textContent = Math.round(st.zoom * 100) + '%';
    }
}

export function zoomToFit() {
    const area = document.getElementById('canvas-area');
    if (area && area.clientWidth > 0 && area.clientHeight > 0) {
        setZoom(Math.min((area.clientWidth - 40) / cardW(), (area.clientHeight - 40) / cardH()));
    } else {
        setZoom(st.zoom);
    }
}

// ---------------------------------------------------------------- sides

// The card's size on screen: its pixel size, turned for a portrait design.
function cardW() { return st.features?.portrait ? st.height : st.width; }
function cardH() { return st.features?.portrait ? st.width : st.height; }

function createSide(side) {
    removeSideCanvas(side);
    const host = document.getElementById(side + '-canvas-host');
    // fabric wraps the canvas element; the box keeps that wrapper apart, to be dropped with the side.
    const box = document.createElement('div');
    const el = document.createElement('canvas');
    box.appendChild(el);
    host?.appendChild(box);
    const c = new fabric.Canvas(el, { preserveObjectStacking: true, selection: true });
    c.box = box;
    c.bgFillType = 'none';
    c.bgColors = {};
    c.on('object:modified', () => { changed(); refreshProperties(); });
    c.on('text:changed', () => scheduleChanged());
    c.on('selection:created', () => refreshProperties());
    c.on('selection:updated', () => refreshProperties());
    c.on('selection:cleared', () => refreshProperties());
    c.on('path:created', e => onPathCreated(c, e.path));
    c.on('mouse:down', e => onDrawClick(c, e));
    c.on('mouse:move', e => onDrawMove(c, e));
    c.on('mouse:dblclick', () => finishDrawing(c));
    c.on('object:moving', e => snap(e.target));
    if (host) {
        host.style.background = st.features?.darkCard ? '#202020' : '#ffffff';
    }
    st.sides[side] = c;
    setZoom(st.zoom);
    return c;
}

function removeSideCanvas(side) {
    const c = st.sides[side];
    if (c) {
        // The page may already have dropped the box (the designer left and opened again).
        Promise.resolve().then(() => c.dispose()).catch(() => {});
        c.box.remove();
        st.sides[side] = null;
    }
}

function canvas() {
    return st.sides[st.current] ?? st.sides.front;
}

export function setSide(side) {
    if (side === 'back' && !st.sides.back) {
        side = 'front';
    }
    cancelDrawing();
    st.sides[st.current]?.discardActiveObject();
    st.current = side;
    st.synced = false;
    for (const s of ['front', 'back']) {
        show(s + '-canvas-host', s === side);
        document.getElementById('side-' + s + '-button')?.classList.toggle('active', s === side);
    }
    const canHaveBack = st.cardType?.allowDoubleSided !== false;
    show('side-back-button', !!st.sides.back);
    show('add-back-side-button', canHaveBack && !st.sides.back);
    show('remove-back-side-button', !!st.sides.back);
    if (canvas()) {
        canvas().isDrawingMode = false;
        canvas().requestRenderAll();
    }
    refreshProperties();
    refreshElementsList();
}

export function addBackSide() {
    if (st.sides.back || st.cardType?.allowDoubleSided === false) {
        return;
    }
    createSide('back');
    addGuides('back');
    addGuides('front');
    setSide('back');
    changed();
}

export function removeBackSide() {
    if (!st.sides.back) {
        return;
    }
    removeSideCanvas('back');
    addGuides('front');
    setSide('front');
    changed();
}

export async function setCardType(width, height, cardTypeJson) {
    st.cardType = JSON.parse(cardTypeJson);
    st.width = width;
    st.height = height;
    if (st.cardType?.allowDoubleSided === false) {
        removeSideCanvas('back');
    }
    for (const side of ['front', 'back']) {
        const c = st.sides[side];
        if (c) {
            applyBackground(c);
            addGuides(side);
        }
    }
    setZoom(st.zoom);
    zoomToFit();
    setSide(st.current);
    updateWarnings();
    changed();
}

// ---------------------------------------------------------------- feature guides

// Where each feature sits on a landscape card, in mm from its top-left corner; a portrait card is the same card
// turned a quarter clockwise.
function guideRects(side) {
    const f = st.features ?? {};
    const W = st.width / PX_PER_MM;
    const H = st.height / PX_PER_MM;
    const d = st.root?.dataset ?? {};
    const stripeSide = st.sides.back ? 'back' : 'front';
    const list = [];
    if (f.ISOstripe && side === stripeSide) list.push({ x: 0, y: 5.54, w: W, h: 12.7, label: d.isoStripe ?? 'ISO' });
    if (f.JISstripe && side === 'front') list.push({ x: 0, y: 33.6, w: W, h: 6.35, label: d.jisStripe ?? 'JIS2' });
    if (f.smartChip8pin && side === 'front') list.push({ x: 10.25, y: 19.23, w: 11.8, h: 10.6, label: d.chip8 ?? '8' });
    if (f.smartChip6pin && side === 'front') list.push({ x: 10.25, y: 19.23, w: 10.6, h: 8.4, label: d.chip6 ?? '6' });
    if (f.holopatch && side === 'front') list.push({ x: W - 24, y: H - 24, w: 16, h: 16, round: true, label: d.holopatch ?? 'HoloPatch' });
    if (f.cutout) list.push({ x: 3, y: H / 2 - 6.5, w: 3.2, h: 13, round: true, label: d.cutout ?? 'Cutout' });
    if (f.portrait) {
        return list.map(r => ({ ...r, x: H - r.y - r.h, y: r.x, w: r.h, h: r.w }));
    }
    return list;
}

function addGuides(side) {
    const c = st.sides[side];
    if (!c) {
        return;
    }
    c.getObjects().filter(o => o.guide).forEach(o => c.remove(o));
    for (const r of guideRects(side)) {
        const opts = { left: r.x * PX_PER_MM, top: r.y * PX_PER_MM, fill: 'rgba(120,120,120,0.35)', stroke: '#d04040', strokeDashArray: [12, 8], strokeWidth: 3 };
        const shape = r.round
            ? new fabric.Rect({ ...opts, width: r.w * PX_PER_MM, height: r.h * PX_PER_MM, rx: Math.min(r.w, r.h) * PX_PER_MM / 2, ry: Math.min(r.w, r.h) * PX_PER_MM / 2 })
            : new fabric.Rect({ ...opts, width: r.w * PX_PER_MM, height: r.h * PX_PER_MM });
        const label = new fabric.FabricText(r.label, { left: r.x * PX_PER_MM + 6, top: r.y * PX_PER_MM + 4, fontSize: 24, fill: '#d04040', fontFamily: 'sans-serif' });
        for (const o of [shape, label]) {
            o.set({ guide: true, excludeFromExport: true, selectable: false, evented: false });
            c.add(o);
        }
    }
    c.requestRenderAll();
}

function keepGuidesOnTop(c) {
    c.getObjects().filter(o => o.guide).forEach(o => c.bringObjectToFront(o));
}

function isHelper(o) {
    return o.guide || o.temp;
}

function elements(c) {
    return c ? c.getObjects().filter(o => !isHelper(o)) : [];
}

// ---------------------------------------------------------------- adding elements

function nextName(label) {
    const all = [...elements(st.sides.front), ...elements(st.sides.back)];
    let n = 1;
    while (all.some(o => o.name === `${label} ${n}`)) n++;
    return `${label} ${n}`;
}

function newId() {
    if (crypto.randomUUID) {
        return crypto.randomUUID();
    }
    return '10000000-1000-4000-8000-100000000000'.replace(/[018]/g, ch => (ch ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> ch / 4).toString(16));
}

function ink() {
    return st.features?.darkCard ? '#ffffff' : '#000000';
}

function place(o, elementType, label) {
    const c = canvas();
    o.set({ id: newId(), name: nextName(label), elementType, column: o.column ?? '' });
    if (o.left === 0 && o.top === 0) {
        o.set({ left: (cardW() - o.getScaledWidth()) / 2, top: (cardH() - o.getScaledHeight()) / 2 });
    }
    c.add(o);
    keepGuidesOnTop(c);
    c.setActiveObject(o);
    o.setCoords();
    c.requestRenderAll();
    changed();
    refreshProperties();
    return o;
}

// Adds an element from the toolbar: text, shape (rectangle, circle, ellipse, triangle, star, regularPolygon), image
// (opens the file input; placeholder for a placeholder image), line, pen, polygon, qrcode, barcode (with its type).
export async function addElement(kind, option) {
    const c = canvas();
    if (!c) {
        return;
    }
    const wasDrawingPen = c.isDrawingMode;
    cancelDrawing();
    switch (kind) {
        case 'text':
            return place(new fabric.Textbox(st.strings.text, { width: 400, fontSize: 14 * PT, fill: ink(), fontFamily: 'Arial' }), 'Text', st.strings.text);
        case 'shape':
            return place(makeShape(option ?? 'rectangle'), 'Shape', st.strings.shape);
        case 'image':
            if (option === 'placeholder') {
                return place(await fabric.FabricImage.fromURL(placeholderImageUrl()), 'PlaceholderImage', st.strings.image);
            }
            document.getElementById('image-upload-input')?.click();
            return;
        case 'line':
        case 'polygon':
            startDrawing(kind);
            return;
        case 'pen':
            if (wasDrawingPen) {
                refreshProperties();
                return;
            }
            c.discardActiveObject();
            c.isDrawingMode = true;
            c.freeDrawingBrush = new fabric.PencilBrush(c);
            c.freeDrawingBrush.color = st.penColor;
            c.freeDrawingBrush.width = st.penWidth;
            showHint('pen-hint');
            refreshProperties();
            return;
        case 'qrcode': {
            const o = await codeImage('QRCode', 'https://', ink());
            o.scaleToWidth(200);
            return place(o, 'QRCode', st.strings.qrcode);
        }
        case 'barcode': {
            const type = option in BARCODES ? option : 'code128';
            const o = await codeImage(type, BARCODE_SAMPLES[type], ink());
            o.scaleToHeight(120);
            return place(o, type, st.strings.barcode);
        }
    }
}

function makeShape(shape) {
    const opts = { fill: '#2b6cb0', stroke: null, strokeWidth: 0, fillType: 'solid' };
    const polygon = (n, inner) => {
        const points = [];
        const steps = inner ? n * 2 : n;
        for (let i = 0; i < steps; i++) {
            const r = inner && i % 2 ? 60 : 150;
            const a = -Math.PI / 2 + i * 2 * Math.PI / steps;
            points.push({ x: 150 + r * Math.cos(a), y: 150 + r * Math.sin(a) });
        }
        return new fabric.Polygon(points, opts);
    };
    switch (shape) {
        case 'circle': return new fabric.Circle({ ...opts, radius: 120 });
        case 'ellipse': return new fabric.Ellipse({ ...opts, rx: 180, ry: 110 });
        case 'triangle': return new fabric.Triangle({ ...opts, width: 260, height: 230 });
        case 'star': return polygon(5, true);
        case 'regularPolygon': return polygon(6, false);
        default: return new fabric.Rect({ ...opts, width: 300, height: 200 });
    }
}

function readImageFile(input, use) {
    const file = input.files?.[0];
    input.value = '';
    if (!file) {
        return;
    }
    if (file.type === 'image/jpeg' && st.hubSettings.ShowJPEGWarning !== false) {
        show('jpeg-warning', true);
    }
    const reader = new FileReader();
    reader.onload = () => use(reader.result);
    reader.readAsDataURL(file);
}

async function addImage(url) {
    const o = await fabric.FabricImage.fromURL(url);
    o.scale(Math.min(1, cardW() * 0.5 / o.width, cardH() * 0.8 / o.height));
    place(o, 'Image', st.strings.image);
}

function placeholderImageUrl() {
    const el = document.createElement('canvas');
    el.width = 300;
    el.height = 380;
    const g = el.getContext('2d');
    g.fillStyle = '#d9d9d9';
    g.fillRect(0, 0, 300, 380);
    g.fillStyle = '#9a9a9a';
    g.beginPath();
    g.arc(150, 140, 70, 0, 2 * Math.PI);
    g.fill();
    g.beginPath();
    g.ellipse(150, 380, 130, 150, 0, Math.PI, 2 * Math.PI);
    g.fill();
    return el.toDataURL('image/png');
}

// ---------------------------------------------------------------- QR codes and barcodes

function hex(color) {
    if (!color) return '#000000';
    if (color.startsWith('#')) return color;
    return '#' + new fabric.Color(color).toHex();
}

async function qrDataUrl(text, color) {
    return await QRCode.toDataURL(text || ' ', { margin: 1, width: 400, color: { dark: hex(color), light: '#00000000' } });
}

const CODE11 = { 0: '101011', 1: '1101011', 2: '1001011', 3: '1100101', 4: '1011011', 5: '1101101', 6: '1001101', 7: '1010011', 8: '1101001', 9: '110101', '-': '101101' };
const CODE11_START_STOP = '1011001';

// Code 11: each character's bars and spaces (1 = bar module), a narrow space between characters, check digit C
// and, from 10 characters on, K.
function code11Modules(data) {
    if (!/^[0-9-]+$/.test(data)) {
        throw new Error('Code 11 takes digits and dashes only');
    }
    const value = ch => (ch === '-' ? 10 : Number(ch));
    const check = (s, maxWeight) => {
        let sum = 0;
        for (let i = 0; i < s.length; i++) {
            sum += value(s[i]) * (((s.length - 1 - i) % maxWeight) + 1);
        }
        return sum % 11 === 10 ? '-' : String(sum % 11);
    };
    let full = data + check(data, 10);
    if (data.length >= 10) {
        full += check(full, 9);
    }
    return [CODE11_START_STOP, ...[...full].map(ch => CODE11[ch]), CODE11_START_STOP].join('0');
}

function barcodeDataUrl(type, data, color) {
    const el = document.createElement('canvas');
    if (type === 'code11') {
        const modules = code11Modules(data);
        const unit = 3, margin = 10, barHeight = 120, font = 28;
        el.width = modules.length * unit + 2 * margin;
        el.height = barHeight + font + 2 * margin;
        const g = el.getContext('2d');
        g.fillStyle = hex(color);
        [...modules].forEach((m, i) => m === '1' && g.fillRect(margin + i * unit, margin, unit, barHeight));
        g.font = `${font}px monospace`;
        g.textAlign = 'center';
        g.fillText(data, el.width / 2, margin + barHeight + font);
    } else {
        JsBarcode(el, data, { format: BARCODES[type], lineColor: hex(color), background: 'rgba(0,0,0,0)', width: 3, height: 120, fontSize: 28, margin: 10 });
    }
    return el.toDataURL('image/png');
}

async function codeDataUrl(type, data, color) {
    return type === 'QRCode' ? await qrDataUrl(data, color) : barcodeDataUrl(type, data, color);
}

async function codeImage(type, data, color) {
    const o = await fabric.FabricImage.fromURL(await codeDataUrl(type, data, color));
    o.set({ codeData: data, codeColor: color });
    return o;
}

// Draws the code again with new data, colour or type; a QR code keeps its box, a barcode its height. Data the
// symbology refuses leaves the element as it was and returns false.
async function redrawCode(o, changes) {
    const next = { type: o.elementType, data: o.codeData, color: o.codeColor, ...changes };
    let url;
    try {
        url = await codeDataUrl(next.type, next.data, next.color);
    } catch {
        return false;
    }
    const w = o.getScaledWidth(), h = o.getScaledHeight();
    await o.setSrc(url);
    if (next.type === 'QRCode') {
        o.set({ scaleX: w / o.width, scaleY: h / o.height });
    } else {
        o.set({ scaleX: h / o.height, scaleY: h / o.height });
    }
    o.set({ elementType: next.type, codeData: next.data, codeColor: next.color });
    o.setCoords();
    return true;
}

export async function updateCode() {
    const o = canvas()?.getActiveObject();
    const input = document.querySelector('#code-properties [data-prop="codeData"]');
    if (o && input && isCode(o)) {
        await setProperty('codeData', input.value);
    }
}

function isCode(o) {
    return o.elementType === 'QRCode' || o.elementType in BARCODES;
}

// ---------------------------------------------------------------- line, polygon and pen

function startDrawing(kind) {
    const c = canvas();
    c.discardActiveObject();
    st.drawMode = kind;
    st.drawPoints = [];
    c.selection = false;
    c.skipTargetFind = true;
    c.defaultCursor = 'crosshair';
    showHint(kind + '-hint');
}

function cancelDrawing() {
    const c = canvas();
    if (st.drawPreview && c) {
        c.remove(st.drawPreview);
    }
    st.drawMode = null;
    st.drawPoints = [];
    st.drawPreview = null;
    if (c) {
        c.selection = true;
        c.skipTargetFind = false;
        c.defaultCursor = 'default';
        c.isDrawingMode = false;
    }
    showHint(null);
}

function onDrawClick(c, e) {
    if (!st.drawMode) {
        return;
    }
    const p = e.scenePoint ?? c.getScenePoint(e.e);
    const last = st.drawPoints[st.drawPoints.length - 1];
    if (!last || Math.hypot(last.x - p.x, last.y - p.y) > 2) {
        st.drawPoints.push({ x: p.x, y: p.y });
    }
    drawPreview(c, st.drawPoints);
}

function onDrawMove(c, e) {
    if (st.drawMode && st.drawPoints.length) {
        const p = e.scenePoint ?? c.getScenePoint(e.e);
        drawPreview(c, [...st.drawPoints, { x: p.x, y: p.y }]);
    }
}

function drawPreview(c, points) {
    if (st.drawPreview) {
        c.remove(st.drawPreview);
    }
    st.drawPreview = new fabric.Polyline(points.map(p => ({ ...p })), { fill: null, stroke: '#2b6cb0', strokeWidth: 4, selectable: false, evented: false, excludeFromExport: true, temp: true });
    c.add(st.drawPreview);
    c.requestRenderAll();
}

function finishDrawing(c) {
    if (!st.drawMode) {
        return;
    }
    const kind = st.drawMode;
    const points = st.drawPoints;
    cancelDrawing();
    if (kind === 'line' && points.length >= 2) {
        place(new fabric.Polyline(points, { fill: null, stroke: ink(), strokeWidth: 6 }), 'Line', st.strings.line);
    } else if (kind === 'polygon' && points.length >= 3) {
        place(new fabric.Polygon(points, { fill: '#2b6cb0', stroke: null, strokeWidth: 0, fillType: 'solid' }), 'Polygon', st.strings.polygon);
    }
}

function onPathCreated(c, path) {
    path.set({ id: newId(), name: nextName(st.strings.pen), elementType: 'Pen', column: '' });
    const corner = path.getPointByOrigin('left', 'top');
    path.set({ originX: 'left', originY: 'top' });
    path.setPositionByOrigin(corner, 'left', 'top');
    path.setCoords();
    keepGuidesOnTop(c);
    changed();
}

function showHint(id) {
    for (const hint of ['line-hint', 'polygon-hint', 'pen-hint']) {
        show(hint, hint === id);
    }
}

function snap(o) {
    if (st.hubSettings.Snapping) {
        o.set({ left: Math.round(o.left / PX_PER_MM) * PX_PER_MM, top: Math.round(o.top / PX_PER_MM) * PX_PER_MM });
    }
}

// ---------------------------------------------------------------- selected element and its properties

function units() {
    return st.hubSettings.UnitsOfMeasurement === 'in' ? 300 : st.hubSettings.UnitsOfMeasurement === 'px' ? 1 : PX_PER_MM;
}

const round = v => Math.round(v * 100) / 100;

function panelsFor(o) {
    if (!o) return st.drawMode || canvas()?.isDrawingMode ? ['pen-properties'] : ['background-properties'];
    if (o.type === 'activeselection') return ['arrange-properties'];
    const common = ['position-properties', 'transform-properties', 'arrange-properties'];
    switch (o.elementType) {
        case 'Text': return [...common, 'text-properties', 'link-properties'];
        case 'Shape':
        case 'Polygon': return [...common, 'shape-properties', 'border-properties'];
        case 'Line':
        case 'Pen': return [...common, 'line-properties'];
        case 'PlaceholderImage': return [...common, 'link-properties'];
        case 'Image': return common;
        default: return isCode(o) ? [...common, 'code-properties', 'link-properties'] : common;
    }
}

function refreshProperties() {
    if (!st.root) {
        return;
    }
    const o = canvas()?.getActiveObject();
    const panels = panelsFor(o);
    st.root.querySelectorAll('.properties-section').forEach(el => { el.style.display = panels.includes(el.id) ? '' : 'none'; });
    show('barcode-type-row', !!o && o.elementType in BARCODES);
    show('code-error', false);
    st.root.querySelectorAll('[data-prop]').forEach(input => {
        const v = getProperty(o, input.dataset.prop);
        if (v === undefined) return;
        if (input.type === 'checkbox') input.checked = !!v;
        else input.value = v;
    });
    if (o?.elementType === 'Text' || o?.elementType === 'PlaceholderImage' || (o && isCode(o))) {
        fillColumnSelect(o);
    }
    // The pickers and the C# follow the selection, not each edit of it.
    if (o !== st.synced) {
        st.synced = o;
        syncPickers(o);
        st.dotNetRef?.invokeMethodAsync('SetPanelsVisible', !!o);
    }
    refreshElementsList();
}

function gradientColors(filler, fallback) {
    return filler?.colorStops ? { a: filler.colorStops[0].color, b: filler.colorStops[filler.colorStops.length - 1].color } : fallback ?? { a: '#ffffff', b: '#2b6cb0' };
}

function syncPickers(o) {
    const set = (id, color) => color && typeof color === 'string' && st.dotNetRef?.invokeMethodAsync('SetInitialColorForPicker', id, color);
    if (!o) {
        const c = canvas();
        if (!c) return;
        const colors = c.bgColors ?? {};
        set('bg-color-input', colors.solid ?? '#ffffff');
        set('bg-gradient-color-input-a', colors.a ?? '#ffffff');
        set('bg-gradient-color-input-b', colors.b ?? '#2b6cb0');
        set('bg-radial-color-input-a', colors.a ?? '#ffffff');
        set('bg-radial-color-input-b', colors.b ?? '#2b6cb0');
        set('pen-color-input', st.penColor);
        return;
    }
    if (o.elementType === 'Text') set('text-color-input', o.fill);
    if (o.elementType === 'Shape' || o.elementType === 'Polygon') {
        const g = o.gradientColors ?? gradientColors(o.fill);
        set('shape-color-input', typeof o.fill === 'string' ? o.fill : g.a);
        set('shape-gradient-color-input-a', g.a);
        set('shape-gradient-color-input-b', g.b);
        set('shape-radial-color-input-a', g.a);
        set('shape-radial-color-input-b', g.b);
        set('border-color-input', o.stroke ?? '#000000');
    }
    if (o.elementType === 'Line' || o.elementType === 'Pen') set('line-color-input', o.stroke);
    if (isCode(o)) set('code-color-input', o.codeColor);
}

function getProperty(o, prop) {
    const c = canvas();
    switch (prop) {
        case 'bgFillType': return c?.bgFillType ?? 'none';
        case 'penWidth': return st.penWidth;
    }
    if (!o || o.type === 'activeselection') return undefined;
    switch (prop) {
        case 'left': return round(o.left / units());
        case 'top': return round(o.top / units());
        case 'width': return round(o.getScaledWidth() / units());
        case 'height': return round(o.getScaledHeight() / units());
        case 'angle': return round(o.angle);
        case 'opacity': return Math.round(o.opacity * 100);
        case 'lockAspect': return !!o.lockAspect;
        case 'text': return o.text ?? '';
        case 'fontFamily': return o.fontFamily ?? '';
        case 'fontSize': return o.fontSize ? round(o.fontSize / PT) : '';
        case 'bold': return o.fontWeight === 'bold';
        case 'italic': return o.fontStyle === 'italic';
        case 'underline': return !!o.underline;
        case 'textAlign': return o.textAlign ?? 'left';
        case 'fillType': return o.fillType ?? 'solid';
        case 'strokeWidth': return o.strokeWidth ?? 0;
        case 'cornerRadius': return o.rx ?? 0;
        case 'codeData': return o.codeData ?? '';
        case 'codeFormat': return o.elementType in BARCODES ? o.elementType : 'code128';
        case 'column': return o.column ?? '';
    }
    return undefined;
}

export async function setProperty(prop, value) {
    const c = canvas();
    if (!c) return;
    const o = c.getActiveObject();
    const n = parseFloat(value);
    switch (prop) {
        case 'bgFillType':
            c.bgFillType = value;
            applyBackground(c);
            return changed();
        case 'penWidth':
            st.penWidth = n > 0 ? n : st.penWidth;
            if (c.freeDrawingBrush) c.freeDrawingBrush.width = st.penWidth;
            return;
    }
    if (!o || o.type === 'activeselection') return;
    switch (prop) {
        case 'left': if (!isNaN(n)) o.set('left', n * units()); break;
        case 'top': if (!isNaN(n)) o.set('top', n * units()); break;
        case 'width':
        case 'height': {
            if (!(n > 0)) break;
            const px = n * units();
            if (o.elementType === 'Text' && prop === 'width') {
                o.set('width', px / o.scaleX);
            } else if (prop === 'width') {
                const s = px / o.width;
                o.set(o.lockAspect ? { scaleX: s, scaleY: o.scaleY * s / o.scaleX } : { scaleX: s });
            } else {
                const s = px / o.height;
                o.set(o.lockAspect ? { scaleY: s, scaleX: o.scaleX * s / o.scaleY } : { scaleY: s });
            }
            break;
        }
        case 'angle': if (!isNaN(n)) o.rotate(n); break;
        case 'opacity': if (!isNaN(n)) o.set('opacity', Math.min(100, Math.max(0, n)) / 100); break;
        case 'lockAspect': o.set('lockAspect', !!value); o.set('lockUniScaling', !!value); break;
        case 'text': o.set('text', value); break;
        case 'fontFamily': o.set('fontFamily', value); break;
        case 'fontSize': if (n > 0) o.set('fontSize', n * PT); break;
        case 'bold': o.set('fontWeight', value ? 'bold' : 'normal'); break;
        case 'italic': o.set('fontStyle', value ? 'italic' : 'normal'); break;
        case 'underline': o.set('underline', !!value); break;
        case 'textAlign': o.set('textAlign', value); break;
        case 'fillType': o.set('fillType', value); applyShapeFill(o); break;
        case 'strokeWidth': if (n >= 0) o.set('strokeWidth', n); if (n > 0 && !o.stroke) o.set('stroke', '#000000'); break;
        case 'cornerRadius': if (n >= 0 && o.type === 'rect') o.set({ rx: n, ry: n }); break;
        case 'codeData':
        case 'codeFormat': {
            const ok = await redrawCode(o, prop === 'codeData' ? { data: value } : { type: value, data: value === o.elementType ? o.codeData : BARCODE_SAMPLES[value] });
            show('code-error', !ok);
            if (!ok) return;
            break;
        }
        case 'column': o.set('column', value); break;
        default: return;
    }
    o.setCoords();
    c.requestRenderAll();
    changed();
    refreshProperties();
}

// A colour picker of the markup changed (identifier as HUBColorPicker's Identifier).
export async function colorChanged(identifier, color) {
    const c = canvas();
    if (!c || !color) return;
    const o = c.getActiveObject();
    const target = o && o.type !== 'activeselection' ? o : null;
    switch (identifier) {
        case 'pen-color-input':
            st.penColor = color;
            if (c.freeDrawingBrush) c.freeDrawingBrush.color = color;
            return;
        case 'bg-color-input': c.bgColors = { ...c.bgColors, solid: color }; applyBackground(c); break;
        case 'bg-gradient-color-input-a':
        case 'bg-radial-color-input-a': c.bgColors = { ...c.bgColors, a: color }; applyBackground(c); break;
        case 'bg-gradient-color-input-b':
        case 'bg-radial-color-input-b': c.bgColors = { ...c.bgColors, b: color }; applyBackground(c); break;
        default:
            if (!target) return;
            switch (identifier) {
                case 'text-color-input': target.set('fill', color); break;
                case 'shape-color-input': target.set('fillType', 'solid'); target.set('fill', color); break;
                case 'shape-gradient-color-input-a':
                case 'shape-radial-color-input-a': target.set('gradientColors', { ...gradientColors(target.fill, target.gradientColors), a: color }); applyShapeFill(target); break;
                case 'shape-gradient-color-input-b':
                case 'shape-radial-color-input-b': target.set('gradientColors', { ...gradientColors(target.fill, target.gradientColors), b: color }); applyShapeFill(target); break;
                case 'border-color-input': target.set('stroke', color); if (!target.strokeWidth) target.set('strokeWidth', 4); break;
                case 'line-color-input': target.set('stroke', color); break;
                case 'code-color-input': if (isCode(target)) await redrawCode(target, { color }); break;
                default: return;
            }
    }
    c.requestRenderAll();
    scheduleChanged();
}

function gradient(type, colors, w, h) {
    const colorStops = [{ offset: 0, color: colors.a ?? '#ffffff' }, { offset: 1, color: colors.b ?? '#2b6cb0' }];
    return type === 'radial'
        ? new fabric.Gradient({ type: 'radial', gradientUnits: w ? 'pixels' : 'percentage', coords: w ? { x1: w / 2, y1: h / 2, r1: 0, x2: w / 2, y2: h / 2, r2: Math.max(w, h) / 2 } : { x1: 0.5, y1: 0.5, r1: 0, x2: 0.5, y2: 0.5, r2: 0.5 }, colorStops })
        : new fabric.Gradient({ type: 'linear', gradientUnits: w ? 'pixels' : 'percentage', coords: w ? { x1: 0, y1: 0, x2: w, y2: 0 } : { x1: 0, y1: 0, x2: 1, y2: 0 }, colorStops });
}

function applyShapeFill(o) {
    const colors = o.gradientColors ?? gradientColors(o.fill);
    switch (o.fillType) {
        case 'none': o.set('fill', null); break;
        case 'gradient': o.set('fill', gradient('linear', colors)); break;
        case 'radial': o.set('fill', gradient('radial', colors)); break;
        default: o.set('fill', typeof o.fill === 'string' ? o.fill : colors.a);
    }
}

function applyBackground(c) {
    const colors = c.bgColors ?? {};
    if (c.bgFillType !== 'image') {
        c.backgroundImage = null;
    } else if (c.backgroundImage) {
        c.backgroundImage.set({ scaleX: cardW() / c.backgroundImage.width, scaleY: cardH() / c.backgroundImage.height });
    }
    switch (c.bgFillType) {
        case 'solid': c.backgroundColor = colors.solid ?? '#ffffff'; break;
        case 'gradient': c.backgroundColor = gradient('linear', colors, cardW(), cardH()); break;
        case 'radial': c.backgroundColor = gradient('radial', colors, cardW(), cardH()); break;
        default: c.backgroundColor = '';
    }
    c.requestRenderAll();
}

async function setBackgroundImage(url) {
    const c = canvas();
    const img = await fabric.FabricImage.fromURL(url);
    c.backgroundImage = img;
    c.bgFillType = 'image';
    applyBackground(c);
    changed();
    refreshProperties();
}

export function deleteSelected() {
    const c = canvas();
    const selected = c?.getActiveObjects() ?? [];
    if (!selected.length) return;
    c.discardActiveObject();
    selected.forEach(o => c.remove(o));
    c.requestRenderAll();
    changed();
    refreshProperties();
}

export async function duplicateSelected() {
    const c = canvas();
    const o = c?.getActiveObject();
    if (!o || o.type === 'activeselection') return;
    const copy = await o.clone(CUSTOM_PROPS);
    copy.set({ left: o.left + 30, top: o.top + 30, id: newId(), name: nextName(o.name.replace(/ \d+$/, '')) });
    c.add(copy);
    keepGuidesOnTop(c);
    c.setActiveObject(copy);
    changed();
    refreshProperties();
}

export function bringToFront() {
    const c = canvas();
    c?.getActiveObjects().forEach(o => c.bringObjectToFront(o));
    keepGuidesOnTop(c);
    changed();
}

export function sendToBack() {
    const c = canvas();
    c?.getActiveObjects().forEach(o => c.sendObjectToBack(o));
    changed();
}

function selectElement(id) {
    const c = canvas();
    const o = elements(c).find(x => x.id === id);
    if (o) {
        c.setActiveObject(o);
        c.requestRenderAll();
        refreshProperties();
    }
}

function refreshElementsList() {
    const list = document.getElementById('elements-list');
    if (!list) return;
    const c = canvas();
    const active = c?.getActiveObject();
    list.innerHTML = '';
    for (const o of elements(c).reverse()) {
        const li = document.createElement('li');
        li.dataset.elementId = o.id;
        li.className = 'designer-element' + (o === active ? ' selected' : '');
        li.textContent = o.name ?? o.type;
        if (o.column) {
            const badge = document.createElement('span');
            badge.className = 'designer-element-link';
            badge.textContent = st.layout?.titles?.[o.column] ?? o.column;
            li.appendChild(badge);
        }
        list.appendChild(li);
    }
}

function onKeyDown(e) {
    if (!st.root || !document.body.contains(st.root)) return;
    const typing = /^(INPUT|TEXTAREA|SELECT)$/.test(e.target.tagName) || canvas()?.getActiveObject()?.isEditing;
    const key = e.key.toLowerCase();
    if (e.ctrlKey && key === 's') {
        e.preventDefault();
        st.dotNetRef?.invokeMethodAsync('SaveOrSaveAs');
    } else if (e.ctrlKey && key === 'o') {
        e.preventDefault();
        st.dotNetRef?.invokeMethodAsync('Open');
    } else if (e.ctrlKey && key === 'p') {
        e.preventDefault();
        st.dotNetRef?.invokeMethodAsync('GoToPrint');
    } else if (typing) {
        return;
    } else if (e.ctrlKey && key === 'z') {
        e.preventDefault();
        undo();
    } else if (e.ctrlKey && key === 'y') {
        e.preventDefault();
        redo();
    } else if (key === 'delete') {
        deleteSelected();
    } else if (key === 'escape') {
        cancelDrawing();
        refreshProperties();
    } else if (key === 'enter' && st.drawMode) {
        finishDrawing(canvas());
    }
}

// ---------------------------------------------------------------- changes, undo and suggested ribbons

function sideObject(c) {
    if (!c) return null;
    return { ...c.toObject(CUSTOM_PROPS), bgFillType: c.bgFillType ?? 'none', bgColors: c.bgColors ?? {} };
}

function snapshot() {
    return JSON.stringify({ front: sideObject(st.sides.front), back: sideObject(st.sides.back) });
}

function scheduleChanged() {
    clearTimeout(st.changeTimer);
    st.changeTimer = setTimeout(() => changed(), 300);
}

function changed() {
    if (st.restoring) return;
    clearTimeout(st.changeTimer);
    const s = snapshot();
    if (s === st.undo[st.undo.length - 1]) return;
    st.undo.push(s);
    if (st.undo.length > 50) st.undo.shift();
    st.redo = [];
    st.dotNetRef?.invokeMethodAsync('SetDirty', true);
    refreshElementsList();
    reportDyeFilms();
}

export async function undo() {
    if (st.undo.length < 2) return;
    st.redo.push(st.undo.pop());
    await restore(st.undo[st.undo.length - 1]);
}

export async function redo() {
    if (!st.redo.length) return;
    const s = st.redo.pop();
    st.undo.push(s);
    await restore(s);
}

async function restore(json) {
    const s = JSON.parse(json);
    st.restoring = true;
    try {
        await loadSides(s.front, s.back);
    } finally {
        st.restoring = false;
    }
    setSide(st.current);
    st.dotNetRef?.invokeMethodAsync('SetDirty', true);
    reportDyeFilms();
}

async function loadSides(front, back) {
    if (!st.sides.front) createSide('front');
    if (back && !st.sides.back) createSide('back');
    if (!back) removeSideCanvas('back');
    await loadSide(st.sides.front, front);
    if (back) await loadSide(st.sides.back, back);
    setupFeatures();
}

async function loadSide(c, side) {
    const { bgFillType, bgColors, ...fabricJson } = side ?? {};
    await c.loadFromJSON(fabricJson);
    c.bgFillType = bgFillType ?? 'none';
    c.bgColors = bgColors ?? {};
    c.requestRenderAll();
}

function isBlack(color) {
    if (typeof color !== 'string' || !color) return false;
    const [r, g, b, a] = new fabric.Color(color).getSource();
    return a > 0 && r < 30 && g < 30 && b < 30;
}

function isWhite(color) {
    if (typeof color !== 'string' || !color) return false;
    const [r, g, b, a] = new fabric.Color(color).getSource();
    return a > 0 && r > 225 && g > 225 && b > 225;
}

// Colour and resin (black, or white on a dark card) content of a side, for the suggested ribbons.
function inkOf(c) {
    const result = { colour: false, resin: false };
    if (!c) return result;
    const resinColour = st.features?.darkCard ? isWhite : isBlack;
    const add = color => {
        if (!color) return;
        if (typeof color !== 'string') result.colour = true;
        else if (resinColour(color)) result.resin = true;
        else if (!(isWhite(color) && !st.features?.darkCard) && new fabric.Color(color).getAlpha() > 0) result.colour = true;
    };
    if (c.backgroundImage) result.colour = true;
    add(c.backgroundColor);
    for (const o of elements(c)) {
        if (o.elementType === 'Image' || o.elementType === 'PlaceholderImage') result.colour = true;
        else if (isCode(o)) add(o.codeColor);
        else {
            add(o.fill);
            if (o.strokeWidth > 0) add(o.stroke);
        }
    }
    return result;
}

function reportDyeFilms() {
    const front = inkOf(st.sides.front);
    const back = inkOf(st.sides.back);
    const args = [front.colour, front.resin, back.colour, back.resin, !!st.sides.back, !!st.features?.darkCard];
    const key = args.join();
    if (key !== st.lastFilms) {
        st.lastFilms = key;
        st.dotNetRef?.invokeMethodAsync('SetSuggestedDyeFilms', ...args);
    }
}

// ---------------------------------------------------------------- warnings

function show(id, visible) {
    const el = document.getElementById(id);
    if (el) el.style.display = visible ? '' : 'none';
}

function updateWarnings() {
    const xtended140 = st.cardType?.name === 'Xtended (140mm)' || st.cardType?.heightMM === 140 || st.cardType?.widthMM === 140;
    show('xtended140-warning', xtended140 && st.hubSettings.ShowXtended140Warning !== false);
    if (st.hubSettings.ShowJPEGWarning === false) show('jpeg-warning', false);
}

export function hideJPEGWarning() {
    st.hubSettings.ShowJPEGWarning = false;
    show('jpeg-warning', false);
}

export function hideXtended140Warning() {
    st.hubSettings.ShowXtended140Warning = false;
    show('xtended140-warning', false);
}

export function hidePanel(id) {
    show(id, false);
}

// ---------------------------------------------------------------- design file

function designObject() {
    return {
        about: { format: FORMAT, version: st.hubVersion, preview: '', type: st.cardType, portrait: !!st.features?.portrait, features: st.features ?? {} },
        front: sideObject(st.sides.front),
        back: sideObject(st.sides.back),
    };
}

export async function save() {
    const design = designObject();
    design.about.preview = await renderSide(design, 'front', null, 0.3, true);
    return JSON.stringify(design);
}

export async function fileOpened(json) {
    const design = JSON.parse(json);
    const about = design.about ?? {};
    st.features = { ...(about.features ?? {}), portrait: !!about.portrait, doubleSided: !!design.back };
    st.cardType = about.type ?? st.cardType;
    st.width = about.type?.widthPixels ?? st.width;
    st.height = about.type?.heightPixels ?? st.height;
    st.restoring = true;
    try {
        removeSideCanvas('back');
        createSide('front');
        await loadSides(design.front, design.back);
    } finally {
        st.restoring = false;
    }
    st.current = 'front';
    setSide('front');
    updateWarnings();
    zoomToFit();
    registerBlankCard();
    if (st.cardType?.name) {
        st.dotNetRef?.invokeMethodAsync('SetSelectedDimensions', st.cardType.name, st.width, st.height);
    }
}

// Renders one side of a design to a PNG data URL, on a canvas of its own (no guides, no selection). row, if
// given, maps spreadsheet column keys (or titles) to values that go into the elements linked to those columns (an image value
// is a data URL or base64 PNG/JPEG text). preview puts the design on the card's colour.
async function renderSide(design, side, row, scale = 1, preview = false) {
    const data = design[side];
    if (!data) return null;
    const portrait = design.about?.portrait;
    const w = design.about?.type?.widthPixels ?? st.width;
    const h = design.about?.type?.heightPixels ?? st.height;
    const c = new fabric.StaticCanvas(document.createElement('canvas'), { width: portrait ? h : w, height: portrait ? w : h, enableRetinaScaling: false });
    const { bgFillType, bgColors, ...fabricJson } = data;
    await c.loadFromJSON(fabricJson);
    if (row) {
        for (const o of c.getObjects()) {
            // row is keyed by column key, or by column title as the design's spreadsheet layout names them.
            const value = o.column ? row[o.column] ?? row[design.spreadsheet?.titles?.[o.column]] : undefined;
            if (value === undefined || value === null) continue;
            if (o.elementType === 'Text') o.set('text', String(value));
            else if (isCode(o)) await redrawCode(o, { data: String(value) });
            else if (o.elementType === 'PlaceholderImage' && value) {
                const box = { w: o.getScaledWidth(), h: o.getScaledHeight() };
                await o.setSrc(String(value).startsWith('data:') ? value : 'data:image/png;base64,' + value);
                const s = Math.min(box.w / o.width, box.h / o.height);
                o.set({ scaleX: s, scaleY: s });
            }
        }
    }
    if (preview && !c.backgroundColor && !c.backgroundImage) {
        c.backgroundColor = design.about?.features?.darkCard ? '#202020' : '#ffffff';
    }
    c.renderAll();
    const url = c.toDataURL({ format: 'png', multiplier: scale });
    c.dispose();
    return url;
}

// Each side of a design as a PNG data URL at 300 DPI (card pixels), for printing: { front, back } (back null for a
// single-sided card). row as in renderSide.
export async function renderCardSides(json, row) {
    const design = typeof json === 'string' ? JSON.parse(json) : json;
    const rowData = typeof row === 'string' ? JSON.parse(row) : row;
    return { front: await renderSide(design, 'front', rowData), back: await renderSide(design, 'back', rowData) };
}

// ---------------------------------------------------------------- spreadsheet columns

function elementTypeForColumn(columnType) {
    const t = (columnType ?? '').toLowerCase();
    if (t === 'placeholderimage' || t === 'image' || t === 'photo') return 'PlaceholderImage';
    if (t === 'qrcode') return 'QRCode';
    const barcode = Object.keys(BARCODES).find(k => k.toLowerCase() === t);
    if (barcode) return barcode;
    if (t === 'barcode') return 'code128';
    return 'Text';
}

function columnFits(o, columnType) {
    return elementTypeForColumn(columnType) === o.elementType || (columnType ?? '').toLowerCase() === (o.elementType ?? '').toLowerCase();
}

export function createColumnButtons(layoutJson) {
    st.layout = typeof layoutJson === 'string' ? JSON.parse(layoutJson) : layoutJson;
    refreshColumnButtons();
    refreshElementsList();
    refreshProperties();
}

function refreshColumnButtons() {
    const host = document.getElementById('column-buttons');
    if (!host) return;
    host.innerHTML = '';
    for (const [key, type] of Object.entries(st.layout?.columns ?? {})) {
        const button = document.createElement('button');
        button.type = 'button';
        button.className = 'action-btn column-button';
        button.dataset.columnKey = key;
        button.textContent = st.layout.titles?.[key] ?? key;
        button.title = type;
        host.appendChild(button);
    }
}

export function removeColumnButtons() {
    st.layout = null;
    refreshColumnButtons();
    refreshElementsList();
}

export function onDataClicked() {
    show('data-panel', true);
    refreshColumnButtons();
}

async function addLinkedElement(key) {
    const type = elementTypeForColumn(st.layout?.columns?.[key]);
    const title = st.layout?.titles?.[key] ?? key;
    let o;
    if (type === 'Text') {
        o = new fabric.Textbox(title, { width: 400, fontSize: 14 * PT, fill: ink(), fontFamily: 'Arial' });
    } else if (type === 'PlaceholderImage') {
        o = await fabric.FabricImage.fromURL(placeholderImageUrl());
    } else {
        o = await codeImage(type, type === 'QRCode' ? title : BARCODE_SAMPLES[type], ink());
        type === 'QRCode' ? o.scaleToWidth(200) : o.scaleToHeight(120);
    }
    o.set('column', key);
    const label = type === 'Text' ? st.strings.text : type === 'PlaceholderImage' ? st.strings.image : type === 'QRCode' ? st.strings.qrcode : st.strings.barcode;
    place(o, type, label);
}

function fillColumnSelect(o) {
    const select = document.getElementById('element-column-select');
    if (!select) return;
    select.innerHTML = '';
    select.appendChild(new Option(st.strings.notLinked, ''));
    for (const [key, type] of Object.entries(st.layout?.columns ?? {})) {
        if (columnFits(o, type) || key === o.column) {
            select.appendChild(new Option(st.layout.titles?.[key] ?? key, key));
        }
    }
    select.value = o.column ?? '';
}

export function unlinkColumns(columnKeys) {
    const keys = typeof columnKeys === 'string' ? JSON.parse(columnKeys) : columnKeys ?? [];
    for (const c of [st.sides.front, st.sides.back]) {
        elements(c).filter(o => o.column && keys.includes(o.column)).forEach(o => o.set('column', ''));
    }
    changed();
    refreshProperties();
}

export function getCardElements(isFront) {
    return elements(isFront ? st.sides.front : st.sides.back)
        .filter(o => LINKABLE.includes(o.elementType))
        .map(o => ({ id: o.id, name: o.name ?? '', type: o.elementType, column: o.column ?? '' }));
}

export function relinkSpreadsheetColumns(mapping, layoutJson) {
    const map = Object.fromEntries(Object.entries(mapping ?? {}).map(([id, key]) => [id.toLowerCase(), key]));
    for (const c of [st.sides.front, st.sides.back]) {
        elements(c).filter(o => LINKABLE.includes(o.elementType)).forEach(o => o.set('column', map[(o.id ?? '').toLowerCase()] ?? ''));
    }
    createColumnButtons(layoutJson);
    changed();
}
