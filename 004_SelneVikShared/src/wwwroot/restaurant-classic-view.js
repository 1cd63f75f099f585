// Stored choice of the classic restaurant layout ("nuevo" or "anterior"), per company and user key.

export function read(key) {
    try { return localStorage.getItem(key); }
    catch { return null; }
}

export function save(key, value) {
    localStorage.setItem(key, value);
    return true;
}
