// Global functions the app's components call by name.

// Records the build for the page's analytics tag. There is no tag on this page.
window.assignBuildGtag = function (build) {
    window.gtagBuild = build;
};

// Keeps the header's reference; a click outside the header's status area collapses its panels.
window.setDotNetRefHeader = function (dotNetRef) {
    window.headerDotNetRef = dotNetRef;
};

document.addEventListener('click', function (e) {
    if (window.headerDotNetRef && !e.target.closest('.header-print-status-container')) {
        window.headerDotNetRef.invokeMethodAsync('CollapseAllHeaderStatusContent');
    }
});

// Draws the QR code of url into img#offline-qr.
window.generateOfflineBarcode = function (url) {
    QRCode.toDataURL(url, function (err, dataUrl) {
        const img = document.getElementById('offline-qr');
        if (!err && img) {
            img.src = dataUrl;
        }
    });
};
