// Restaurant product picker: focus after a search and scroll to a section of the account.

/** Focuses the first product button that can be pressed inside the results container. */
export function focusFirstProduct(container) {
    container?.querySelector("button:not([disabled])")?.focus();
}

/**
 * Scrolls the given section (draft, checkout, more actions, join tables) into view. A section that
 * is not rendered throws, so the caller shows its own hint instead.
 */
export function reviewOrder(section) {
    if (!section || !section.isConnected) throw new Error("La sección no está en pantalla.");
    section.scrollIntoView({ behavior: "smooth", block: "start" });
    section.querySelector("button:not([disabled]), input:not([disabled])")?.focus({ preventScroll: true });
}
