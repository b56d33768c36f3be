// Stands in for Blazor.Bootstrap's script: shows and hides toasts and closes dropdowns on outside clicks,
// without Bootstrap's own JS. Load it in the host page: <script src="_content/BlazorBootstrap/blazor.bootstrap.js"></script>
(function () {
    const outsideClickHandlers = {};

    function unwatchOutsideClicks(elementId) {
        const handler = outsideClickHandlers[elementId];
        if (handler) {
            document.removeEventListener('click', handler, true);
            delete outsideClickHandlers[elementId];
        }
    }

    window.blazorBootstrap = {
        toasts: {
            show: function (elementId) {
                const toast = document.getElementById(elementId);
                if (toast) {
                    toast.hidden = false;
                    toast.classList.add('show');
                }
            },
            hide: function (elementId) {
                const toast = document.getElementById(elementId);
                if (toast) {
                    toast.classList.remove('show');
                    toast.hidden = true;
                }
            }
        },
        dropdown: {
            // Calls dotNetRef's OnOutsideClick once, at the first click outside the element.
            watchOutsideClicks: function (elementId, dotNetRef) {
                unwatchOutsideClicks(elementId);
                const handler = function (e) {
                    const dropdown = document.getElementById(elementId);
                    if (dropdown && dropdown.contains(e.target))
                        return;
                    unwatchOutsideClicks(elementId);
                    dotNetRef.invokeMethodAsync('OnOutsideClick');
                };
                outsideClickHandlers[elementId] = handler;
                document.addEventListener('click', handler, true);
            },
            unwatchOutsideClicks: unwatchOutsideClicks
        }
    };
})();
