// Brings a card design to the current format (card-editor.js, FORMAT 1) before the designer opens it
// (CardEditor.ConvertCardDesign). cardSizesJson maps each card type name to its size in pixels at 300 DPI.
// A design of the current format comes back as it was.
const FORMAT = 1;

export function convertCardDesign(cardJson, cardSizesJson) {
    // An empty design (a file that could not be read) becomes a blank one: a card of the current type.
    if (!cardJson) {
        return '{}';
    }
    let design;
    try {
        design = JSON.parse(cardJson);
    } catch {
        return cardJson;
    }
    const about = design.about ?? (design.about = {});
    if (about.format >= FORMAT) {
        return cardJson;
    }
    const sizes = JSON.parse(cardSizesJson);

    // A type given by name only, or none: the size of that name (CR80 if unknown).
    const type = typeof about.type === 'string' ? { name: about.type } : about.type ?? { name: 'CR80' };
    const size = sizes[type.name] ?? sizes.CR80;
    type.name = sizes[type.name] ? type.name : 'CR80';
    type.widthPixels ??= size.width;
    type.heightPixels ??= size.height;
    about.type = type;

    // One canvas at the top level: that is the front.
    if (!design.front && Array.isArray(design.objects)) {
        design.front = { version: design.version, objects: design.objects, background: design.background };
        delete design.objects;
        delete design.background;
        delete design.version;
    }
    design.front ??= { objects: [] };
    design.back ??= null;
    about.portrait = !!about.portrait;
    about.features ??= {};
    about.preview ??= '';
    about.format = FORMAT;
    return JSON.stringify(design);
}
