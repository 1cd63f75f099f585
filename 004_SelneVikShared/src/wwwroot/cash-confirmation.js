// Opens and closes a native <dialog> as a modal (cash confirmations, the restaurant table sheet,
// the display-mode selector). The dialog's own "close" event tells Blazor how it ended.
// The closedby attribute is honoured where the browser does not yet: "none" keeps Escape from
// closing the dialog, and "any" also lets a click on the backdrop close it.

function closedBy(dialog) {
    return dialog.getAttribute("closedby");
}

function watch(dialog) {
    if (dialog.dataset.closedbyWatched) return;
    dialog.dataset.closedbyWatched = "true";
    dialog.addEventListener("cancel", e => {
        if (closedBy(dialog) === "none") e.preventDefault();
    });
    dialog.addEventListener("click", e => {
        if (e.target === dialog && closedBy(dialog) === "any") dialog.close();
    });
}

export function open(dialog) {
    // A dialog that is not on the page (the table sheet outside the phone view) is left alone.
    if (!dialog) return;
    watch(dialog);
    if (!dialog.open) dialog.showModal();
}

export function close(dialog) {
    if (dialog?.open) dialog.close();
}
