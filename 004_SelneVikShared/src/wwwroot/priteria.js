// Global functions that the components call by name, and the behaviour that the sign-in form's
// data-* attributes ask for.
window.priteriaLogin = {
    // The values as they stand in the form, so autofilled ones that never raised input count too.
    read: form => ({
        email: form.querySelector('[data-login-email]')?.value ?? '',
        password: form.querySelector('[data-login-password]')?.value ?? ''
    })
};

window.priteriaImages = {
    // First selected file as a JPEG data URI of at most 16,000 characters: smaller and plainer
    // until it fits.
    compressProduct: async input => {
        const file = input.files?.[0];
        if (!file) throw new Error('Selecciona una imagen.');
        const bitmap = await createImageBitmap(file);
        let lado = 480, calidad = 0.82;
        while (lado >= 24) {
            const escala = Math.min(1, lado / Math.max(bitmap.width, bitmap.height));
            const canvas = document.createElement('canvas');
            canvas.width = Math.max(1, Math.round(bitmap.width * escala));
            canvas.height = Math.max(1, Math.round(bitmap.height * escala));
            const ctx = canvas.getContext('2d');
            ctx.fillStyle = '#fff';
            ctx.fillRect(0, 0, canvas.width, canvas.height);
            ctx.drawImage(bitmap, 0, 0, canvas.width, canvas.height);
            const uri = canvas.toDataURL('image/jpeg', calidad);
            if (uri.length <= 16000) return uri;
            if (calidad > 0.5) calidad -= 0.16; else lado = Math.floor(lado * 0.75);
        }
        throw new Error('La imagen no se pudo reducir lo suficiente.');
    }
};

// Show / hide the password.
document.addEventListener('click', e => {
    const boton = e.target.closest?.('[data-login-password-toggle]');
    const campo = boton && document.getElementById(boton.getAttribute('aria-controls'));
    if (!campo) return;
    const mostrar = campo.type === 'password';
    campo.type = mostrar ? 'text' : 'password';
    boton.setAttribute('aria-pressed', String(mostrar));
    boton.setAttribute('aria-label', mostrar ? 'Ocultar contraseña' : 'Mostrar contraseña');
    boton.textContent = mostrar ? 'Ocultar' : 'Mostrar';
});

// Until the form is interactive (data-login-ready="true") a submit can't reach the app: say so
// instead of sending the page.
document.addEventListener('submit', e => {
    const form = e.target.closest?.('[data-priteria-login]');
    if (!form) return;
    const aviso = form.querySelector('[data-login-connection-error]');
    if (form.dataset.loginReady === 'true') {
        if (aviso) aviso.hidden = true;
        return;
    }
    e.preventDefault();
    e.stopImmediatePropagation();
    if (aviso) {
        aviso.textContent = 'Aún estamos conectando con la aplicación. Espera un momento e inténtalo de nuevo.';
        aviso.hidden = false;
    }
}, true);
