// Direct USB printer check through WebUSB (Chrome and Edge): pick the device, choose a printer
// interface with a bulk OUT endpoint, connect, send an ESC/POS test ticket and let the person
// confirm the paper came out. It drives the data-usb-* elements of DiagnosticoWebUsb.

const PRINTER_CLASS = 7, VENDOR_CLASS = 255;
const DRAWER_PULSE = [0x1b, 0x70, 0x00, 0x19, 0xfa]; // ESC p 0: pin 2, 50 ms on, 500 ms off

function hex(value) {
    return "0x" + value.toString(16).toUpperCase().padStart(4, "0");
}

function parseHex(text) {
    const value = parseInt((text || "").trim().replace(/^0x/i, ""), 16);
    return Number.isInteger(value) && value >= 0 && value <= 0xffff ? value : null;
}

export function mount(root, payloads) {
    const $ = name => root.querySelector(`[data-usb-${name}]`);
    const ui = {
        status: $("status"), search: $("search"), authorized: $("authorized"), list: $("authorized-list"),
        selected: $("selected-state"), connection: $("connection-state"), escpos: $("escpos"), iface: $("interface"),
        connect: $("connect"), disconnect: $("disconnect"), printState: $("print-state"), test: $("test"), paper: $("paper"),
        vendor: $("vendor"), product: $("product"), vendorIface: $("vendor-interface"), info: $("info"),
        cut: $("cut"), drawer: $("drawer")
    };
    const tickets = payloads.map(p => Uint8Array.from(atob(p), c => c.charCodeAt(0)));
    let device = null, claimed = null, authorized = [];
    const listeners = [];
    const on = (target, event, handler) => {
        if (!target) return;
        target.addEventListener(event, handler);
        listeners.push(() => target.removeEventListener(event, handler));
    };
    const enable = (element, enabled) => { if (element) element.disabled = !enabled; };
    const say = (element, text) => { if (element) element.textContent = text; };
    const save = () => root.querySelector("[data-usb-save]");

    function resetPrint() {
        if (ui.paper) { ui.paper.checked = false; ui.paper.disabled = true; }
        enable(ui.test, claimed !== null);
        enable(save(), false);
    }

    function refreshConnect() {
        enable(ui.connect, device !== null && claimed === null && ui.escpos?.checked && ui.iface?.value !== "");
        enable(ui.disconnect, claimed !== null);
    }

    // Interfaces with a bulk OUT endpoint: the printer class, or a vendor-specific one only when
    // allowed for the exact VID/PID typed in the advanced options.
    function candidates(selected) {
        const exact = ui.vendorIface?.checked && parseHex(ui.vendor?.value) === selected.vendorId && parseHex(ui.product?.value) === selected.productId;
        const found = [];
        for (const configuration of selected.configurations ?? [])
            for (const usbInterface of configuration.interfaces)
                for (const alternate of usbInterface.alternates) {
                    if (alternate.interfaceClass !== PRINTER_CLASS && !(exact && alternate.interfaceClass === VENDOR_CLASS)) continue;
                    const endpoint = alternate.endpoints.find(e => e.direction === "out" && e.type === "bulk");
                    if (endpoint) found.push({ configuration: configuration.configurationValue, interface: usbInterface.interfaceNumber, alternate: alternate.alternateSetting, endpoint: endpoint.endpointNumber, classCode: alternate.interfaceClass });
                }
        return found;
    }

    async function release() {
        const current = device;
        claimed = null;
        if (current?.opened) {
            try { await current.close(); } catch { /* already gone */ }
        }
    }

    async function select(selected) {
        await release();
        device = selected;
        const options = device ? candidates(device) : [];
        say(ui.selected, device ? `${device.manufacturerName ?? "Fabricante no informado"} · ${device.productName ?? "Modelo no informado"}` : "Sin impresora seleccionada");
        say(ui.info, device ? JSON.stringify({
            fabricante: device.manufacturerName, modelo: device.productName, vendorId: hex(device.vendorId), productId: hex(device.productId),
            serie: device.serialNumber, interfaces: (device.configurations ?? []).flatMap(c => c.interfaces.flatMap(i => i.alternates.map(a => ({
                configuracion: c.configurationValue, interfaz: i.interfaceNumber, alterna: a.alternateSetting, clase: a.interfaceClass,
                endpoints: a.endpoints.map(e => `${e.direction}/${e.type}#${e.endpointNumber}`)
            }))))
        }, null, 2) : "No se ha seleccionado ningún dispositivo.");
        if (ui.iface) {
            ui.iface.replaceChildren(...(options.length ? options : [null]).map(o => {
                const option = document.createElement("option");
                option.value = o ? JSON.stringify(o) : "";
                option.textContent = o ? `Interfaz ${o.interface} · alterna ${o.alternate} · endpoint ${o.endpoint}${o.classCode === VENDOR_CLASS ? " (propietaria)" : ""}` : "Sin interfaz de impresión compatible";
                return option;
            }));
            ui.iface.disabled = options.length === 0;
        }
        say(ui.connection, !device ? "Primero selecciona una impresora" : options.length ? "Confirma que el modelo admite ESC/POS y conecta." : "El dispositivo no expone una interfaz de impresora con salida bulk.");
        say(ui.printState, "La prueba se habilitará al validar la conexión");
        resetPrint();
        refreshConnect();
    }

    async function search() {
        const vendorId = parseHex(ui.vendor?.value), productId = parseHex(ui.product?.value);
        const filter = vendorId === null ? null : productId === null ? { vendorId } : { vendorId, productId };
        try { await select(await navigator.usb.requestDevice({ filters: filter ? [filter] : [] })); }
        catch (error) { say(ui.selected, error.name === "NotFoundError" ? "No se eligió ningún dispositivo." : error.message); }
    }

    async function listAuthorized() {
        authorized = await navigator.usb.getDevices();
        ui.list.replaceChildren(...[null, ...authorized].map((d, i) => {
            const option = document.createElement("option");
            option.value = d ? String(i - 1) : "";
            option.textContent = d ? `${d.productName ?? "Dispositivo"} (${hex(d.vendorId)}:${hex(d.productId)})` : authorized.length ? "Selecciona un dispositivo" : "No hay dispositivos autorizados";
            return option;
        }));
        ui.list.disabled = authorized.length === 0;
    }

    async function connect() {
        const target = JSON.parse(ui.iface.value);
        enable(ui.connect, false);
        say(ui.connection, "Conectando…");
        try {
            await device.open();
            if (device.configuration?.configurationValue !== target.configuration) await device.selectConfiguration(target.configuration);
            await device.claimInterface(target.interface);
            if (target.alternate !== 0) await device.selectAlternateInterface(target.interface, target.alternate);
            claimed = target;
            say(ui.connection, `Conectada · interfaz ${target.interface}, endpoint ${target.endpoint}.`);
            say(ui.printState, "Conexión validada. Imprime el ticket de prueba.");
        } catch (error) {
            await release();
            say(ui.connection, `No se pudo conectar: ${error.message}. Cierra otras aplicaciones o controladores que usen la impresora.`);
        }
        resetPrint();
        refreshConnect();
    }

    async function disconnect() {
        await release();
        say(ui.connection, "Desconectada.");
        resetPrint();
        refreshConnect();
    }

    async function printTest() {
        enable(ui.test, false);
        say(ui.printState, "Enviando…");
        try {
            const ticket = tickets[ui.cut?.checked ? 2 : 0];
            let sent = (await device.transferOut(claimed.endpoint, ticket)).bytesWritten;
            if (ui.drawer?.checked) sent += (await device.transferOut(claimed.endpoint, new Uint8Array(DRAWER_PULSE))).bytesWritten;
            say(ui.printState, `Transferencia aceptada (${sent} bytes). Confirma solo si salió el ticket completo.`);
            if (ui.paper) ui.paper.disabled = false;
        } catch (error) {
            say(ui.printState, `La impresora rechazó la transferencia: ${error.message}`);
        }
        enable(ui.test, claimed !== null);
    }

    if (!navigator.usb) {
        say(ui.status, window.isSecureContext
            ? "Este navegador no admite WebUSB. Usa Chrome o Edge de escritorio."
            : "WebUSB no está disponible: requiere Chrome o Edge en una página segura (HTTPS).");
    } else {
        say(ui.status, "WebUSB disponible. Selecciona la impresora USB.");
        enable(ui.search, true);
        enable(ui.authorized, true);
        on(ui.search, "click", search);
        on(ui.authorized, "click", listAuthorized);
        on(ui.list, "change", () => ui.list.value !== "" && select(authorized[Number(ui.list.value)]));
        on(ui.escpos, "change", refreshConnect);
        on(ui.iface, "change", refreshConnect);
        on(ui.connect, "click", connect);
        on(ui.disconnect, "click", disconnect);
        on(ui.test, "click", printTest);
        on(ui.paper, "change", () => enable(save(), ui.paper.checked));
        on(navigator.usb, "disconnect", e => e.device === device && select(null));
    }

    return {
        // What DiagnosticoWebUsb stores as the printer's ConfiguracionWebUsb.
        selection(requireConfirmed) {
            if (!device || !claimed) throw new Error("Selecciona y conecta la impresora USB.");
            if (requireConfirmed && !ui.paper?.checked) throw new Error("Imprime la prueba y confirma que salió el ticket completo.");
            return {
                classCode: claimed.classCode, fabricante: device.manufacturerName ?? null, modelo: device.productName ?? null,
                pruebaFisicaConfirmada: !!ui.paper?.checked, vendorId: device.vendorId, productId: device.productId,
                serialNumber: device.serialNumber ?? null, configuration: claimed.configuration, interface: claimed.interface,
                alternate: claimed.alternate, endpoint: claimed.endpoint, cortar: !!ui.cut?.checked, abrirCajon: !!ui.drawer?.checked,
                escPosConfirmado: !!ui.escpos?.checked
            };
        },
        async dispose() {
            listeners.splice(0).forEach(remove => remove());
            await release();
            device = null;
        }
    };
}
