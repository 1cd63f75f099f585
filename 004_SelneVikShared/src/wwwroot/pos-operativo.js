// Point-of-sale screen (PuntoVentaOperativo): keyboard shortcuts, quick checkout and the height of
// the account column on desktop.

let atajos = null;
let cobroRapido = false;
let cuenta = null;

/**
 * Quick checkout is on while the desktop till is open with no ticket showing: F12 charges then, and
 * the body carries a class the stylesheet uses to show the shortcut hints.
 */
export function configureQuickCheckout(enabled) {
    cobroRapido = !!enabled;
    document.body.classList.toggle("pos-cobro-rapido", cobroRapido);
}

/** F2 focuses the scan box and F12 charges, both through PuntoVentaOperativo.AtajoTeclado. */
export function registerShortcuts(dotnet) {
    unregisterShortcuts();
    atajos = e => {
        if (e.key !== "F2" && e.key !== "F12") return;
        e.preventDefault();
        if (e.key === "F12" && !cobroRapido) return;
        dotnet.invokeMethodAsync("AtajoTeclado", e.key);
    };
    window.addEventListener("keydown", atajos);
}

export function unregisterShortcuts() {
    if (atajos) window.removeEventListener("keydown", atajos);
    atajos = null;
}

function ajustar() {
    if (!cuenta?.isConnected) return;
    const alto = window.innerHeight - cuenta.getBoundingClientRect().top - 12;
    cuenta.style.maxHeight = Math.max(320, alto) + "px";
}

/** Keeps the account column (aside.ps-cart) within the window, also when it is resized. */
export function fitCart(aside) {
    if (cuenta !== aside) releaseCart();
    cuenta = aside;
    ajustar();
    window.addEventListener("resize", ajustar);
}

export function releaseCart() {
    window.removeEventListener("resize", ajustar);
    if (cuenta) cuenta.style.maxHeight = "";
    cuenta = null;
}

/** Shows the line just added, which goes first in the cart. */
export function scrollCartToTop(lines) {
    lines?.scrollTo({ top: 0, behavior: "smooth" });
}
