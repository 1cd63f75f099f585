// Split-account dialog. Blazor closes it by removing it from the page, or through its close event.

export function open(dialog) {
    if (dialog && !dialog.open) dialog.showModal();
}
