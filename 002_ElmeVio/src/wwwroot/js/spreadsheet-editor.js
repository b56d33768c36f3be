// The table of the spreadsheet editor (/spreadsheets/editor), built on jspreadsheet-ce 5, which
// index.html loads as window.jspreadsheet (with jSuites). Its data is SpreadsheetDataModel's JSON:
// { "columns": {"A": type}, "titles": {"A": title}, "images": {name: thumbnail data URL},
//   "data": [{"A": value}] }
// Column types: "text", "barcode" and "PlaceholderImage", whose cells hold an image name that
// the table shows as the thumbnail from "images".

const ImageType = 'PlaceholderImage';
const ColumnTypes = { TypeText: 'text', TypeImage: ImageType, TypeBarcode: 'barcode' };
const ThumbnailSize = 100;

let dotnet = null;
let strings = {};
let images = {};
let sheet = null;
let loading = false;
let lastCell = [0, 0];
let searchText = '';
let filter = null;

export function initializeEditor(ref) {
    dotnet = ref;
    sheet = null;
    images = {};
    searchText = '';
    filter = null;
    // A sheet left behind by an earlier visit to the page is removed, with its document handlers.
    [...jspreadsheet.spreadsheet].forEach(s => jspreadsheet.destroy(s.element, true));
    document.removeEventListener('keydown', shortcuts);
    document.addEventListener('keydown', shortcuts);
}

export function setLocalizations(json) {
    strings = JSON.parse(json);
}

export function setData(json) {
    return build(JSON.parse(json) ?? {});
}

export function setDefaultData() {
    return build({
        columns: { A: 'text', B: 'text', C: 'text', D: ImageType },
        titles: { A: strings.TypeID, B: strings.TypeFirstName, C: strings.TypeLastName, D: strings.TypePhoto },
        data: []
    });
}

export function getData() {
    const model = { columns: {}, titles: {}, images: {}, data: [] };
    sheet.options.columns.forEach((column, x) => {
        model.columns[key(x)] = column.kind ?? 'text';
        model.titles[key(x)] = sheet.getHeader(x);
    });
    // Rows left wholly empty are not part of the data.
    for (const values of sheet.options.data) {
        if (values.every(value => text(value) === '')) {
            continue;
        }
        const row = {};
        values.forEach((value, x) => {
            row[key(x)] = text(value);
            if (images[value]) {
                model.images[value] = images[value];
            }
        });
        model.data.push(row);
    }
    return JSON.stringify(model);
}

export function resetUndoRedo() {
    sheet.history = [];
    sheet.historyIndex = -1;
}

export function insertImageIntoCell(name, thumb) {
    images[name] = thumb;
    // The cell last selected, kept inside the table in case rows or columns were deleted since.
    const x = Math.min(lastCell[0], sheet.options.columns.length - 1);
    const y = Math.min(lastCell[1], sheet.options.data.length - 1);
    if (sheet.options.columns[x].kind !== ImageType) {
        setColumnType(x, ImageType);
    }
    sheet.setValueFromCoords(x, y, name);
}

export function undo() {
    sheet?.undo();
}

export function redo() {
    sheet?.redo();
}

export function searchTable() {
    searchText = document.getElementById('table-search-bar').value.toLowerCase();
    showRows();
}

async function build(model) {
    images = { ...model.images };
    filter = null;
    const keys = [model.columns, model.titles, ...(model.data ?? [])].flatMap(o => Object.keys(o ?? {})).filter(k => /^[A-Z]+$/.test(k));
    // A column sits at the place its letter names, so the keys the cards link to stay the same.
    const count = keys.reduce((n, k) => Math.max(n, index(k) + 1), 1);
    const columns = [];
    for (let x = 0; x < count; x++) {
        columns.push(column(model.titles?.[key(x)] ?? '', model.columns?.[key(x)] ?? 'text'));
    }
    const data = (model.data ?? []).map(row => columns.map((_, x) => text(row[key(x)])));

    const container = document.getElementById('table-container');
    [...jspreadsheet.spreadsheet].forEach(s => jspreadsheet.destroy(s.element, true));
    loading = true;
    const spreadsheet = await new Promise(resolve => jspreadsheet(container, {
        worksheets: [{
            data,
            columns,
            minDimensions: [count, 10],
            defaultColAlign: 'left',
            allowComments: false
        }],
        about: false,
        allowExport: false,
        contextMenu,
        onload: resolve,
        onafterchanges: changed,
        oninsertrow: changed,
        ondeleterow: changed,
        oninsertcolumn: structureChanged,
        ondeletecolumn: structureChanged,
        onmovecolumn: structureChanged,
        onmoverow: changed,
        onchangeheader: changed,
        onsort: changed,
        // With nothing to undo or redo, the event comes without a history record.
        onundo: (instance, record) => record && changed(),
        onredo: (instance, record) => record && changed(),
        onselection: (instance, x1, y1) => lastCell = [x1, y1]
    }));
    sheet = spreadsheet.worksheets[0];
    loading = false;
    lastCell = [0, 0];
    searchText = document.getElementById('table-search-bar')?.value.toLowerCase() ?? '';
    showRows();
    container.ondragover = e => e.preventDefault();
    container.ondrop = dropImage;
}

function column(title, kind) {
    return { title, kind, type: 'text', width: 150, render: renderCell };
}

function renderCell(td, value, x, y, instance, options) {
    if (td && options.kind === ImageType && images[value]) {
        const img = document.createElement('img');
        img.src = images[value];
        img.title = value;
        img.style.maxHeight = '60px';
        td.textContent = '';
        td.appendChild(img);
    }
}

// Ctrl+S saves and Ctrl+O opens, while the editor is on the page.
function shortcuts(e) {
    if ((e.ctrlKey || e.metaKey) && (e.key === 's' || e.key === 'o') && document.getElementById('table-container')) {
        e.preventDefault();
        dotnet.invokeMethodAsync(e.key === 's' ? 'SaveOrSaveAs' : 'Open');
    }
}

function changed() {
    if (!loading) {
        dotnet?.invokeMethodAsync('SetDirty', true);
    }
}

function structureChanged() {
    filter = null;
    showRows();
    changed();
}

function contextMenu(instance, x, y, e, items, role) {
    x = x === null ? null : parseInt(x);
    y = y === null ? null : parseInt(y);
    const s = strings;

    if (role === 'header') {
        return [
            { title: s.RenameColumn, onclick: () => renameColumn(x) },
            { title: s.SetColumnType, submenu: Object.entries(ColumnTypes).map(([name, kind]) => ({ title: s[name], onclick: () => setColumnType(x, kind) })) },
            { type: 'line' },
            { title: s.InsertColumnLeft, onclick: () => sheet.insertColumn(1, x, true, [column('', 'text')]) },
            { title: s.InsertColumnRight, onclick: () => sheet.insertColumn(1, x, false, [column('', 'text')]) },
            { title: s.DeleteColumn, onclick: () => sheet.deleteColumn(x) },
            { title: s.ClearColumn, onclick: () => clear(sheet.options.data.map((_, row) => ({ x, y: row }))) },
            { type: 'line' },
            { title: s.ColumnFilter, submenu: filterItems(x) },
            { title: s.ClearFilter, onclick: () => setFilter(null) },
            { title: s.ColumnSort, submenu: [
                { title: s.SortAZ, onclick: () => sheet.orderBy(x, 0) },
                { title: s.SortZA, onclick: () => sheet.orderBy(x, 1) }
            ] }
        ];
    }

    if (role === 'cell' || role === 'row') {
        const rowItems = [
            { title: s.InsertRowAbove, onclick: () => sheet.insertRow(1, y, true) },
            { title: s.InsertRowBelow, onclick: () => sheet.insertRow(1, y, false) },
            { title: s.DeleteRow, onclick: () => sheet.deleteRow(y) },
            { title: s.ClearRow, onclick: () => clear(sheet.options.columns.map((_, col) => ({ x: col, y }))) }
        ];
        if (role === 'row') {
            return rowItems;
        }
        return [
            { title: s.CopyCell, onclick: () => sheet.copy() },
            { title: s.PasteCell, onclick: () => navigator.clipboard.readText().then(t => t && sheet.paste(x, y, t)) },
            { title: s.ClearCell, onclick: () => clear([{ x, y }]) },
            { type: 'line' },
            ...rowItems
        ];
    }

    return false;
}

function renameColumn(x) {
    const title = prompt(strings.RenameColumn, sheet.getHeader(x));
    if (title !== null) {
        sheet.setHeader(x, title);
    }
}

function setColumnType(x, kind) {
    sheet.options.columns[x].kind = kind;
    // The column's cells are drawn again, as text or as thumbnails.
    sheet.options.data.forEach((values, y) => {
        const td = sheet.records[y][x].element;
        td.textContent = text(values[x]);
        renderCell(td, values[x], x, y, sheet, sheet.options.columns[x]);
    });
    changed();
}

function clear(cells) {
    sheet.setValue(cells.map(c => ({ ...c, value: '' })));
}

function filterItems(x) {
    const values = [...new Set(sheet.options.data.map(row => text(row[x])).filter(v => v !== ''))].sort();
    if (values.length === 0) {
        return [{ title: strings.NoFilterValues, disabled: true }];
    }
    return values.map(value => ({ title: value, onclick: () => setFilter({ x, value }) }));
}

function setFilter(f) {
    filter = f;
    showRows();
}

// A row is shown when it holds the searched text and the filtered column's value.
function showRows() {
    sheet.options.data.forEach((values, y) => {
        const found = !searchText || values.some(v => text(v).toLowerCase().includes(searchText));
        const kept = !filter || text(values[filter.x]) === filter.value;
        found && kept ? sheet.showRow(y) : sheet.hideRow(y);
    });
}

// An image file dropped on a cell is stored with the spreadsheet (StoreImage) and put in that cell.
function dropImage(e) {
    e.preventDefault();
    const file = e.dataTransfer?.files[0];
    const td = e.target.closest('td[data-y]');
    if (!file || !file.type.startsWith('image/') || !td) {
        return;
    }
    lastCell = [parseInt(td.dataset.x), parseInt(td.dataset.y)];
    const reader = new FileReader();
    reader.onload = () => {
        const img = new Image();
        img.onload = async () => {
            const scale = Math.min(1, ThumbnailSize / Math.max(img.width, img.height));
            const canvas = document.createElement('canvas');
            canvas.width = Math.max(1, Math.round(img.width * scale));
            canvas.height = Math.max(1, Math.round(img.height * scale));
            canvas.getContext('2d').drawImage(img, 0, 0, canvas.width, canvas.height);
            await dotnet.invokeMethodAsync('StoreImage', file.name, reader.result);
            insertImageIntoCell(file.name, canvas.toDataURL('image/png'));
        };
        img.src = reader.result;
    };
    reader.readAsDataURL(file);
}

function key(x) {
    return jspreadsheet.helpers.getColumnName(x);
}

function index(letters) {
    return [...letters].reduce((n, c) => n * 26 + c.charCodeAt(0) - 64, 0) - 1;
}

function text(value) {
    return value === null || value === undefined ? '' : String(value);
}
