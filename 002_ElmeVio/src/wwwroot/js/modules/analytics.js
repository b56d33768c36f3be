// What a saved card design holds, for the Save_Event analytics (CardEditor.TrackCardContentAnalytics): a flat list
// of event names and values, [name1, value1, name2, value2, ...].
export function getCardContentForAnalytics(json) {
    const design = JSON.parse(json);
    const sides = [design.front, design.back].filter(s => s);
    const counts = {};
    let linked = 0;
    for (const side of sides) {
        for (const o of side.objects ?? []) {
            const type = o.elementType ?? o.type;
            counts[type] = (counts[type] ?? 0) + 1;
            if (o.column) {
                linked++;
            }
        }
    }
    const elements = Object.entries(counts).map(([type, n]) => `${type.toUpperCase()} ${n}`).join(', ');
    const result = [
        'Save_Card_Type', design.about?.type?.name ?? '',
        'Save_Sides', design.back ? 'DUPLEX YES' : 'DUPLEX NO',
        'Save_Elements', elements || 'NONE',
        'Save_Linked_Elements', String(linked),
    ];
    if (design.encoding?.tracks && Object.keys(design.encoding.tracks).length) {
        result.push('Save_Encoding', Object.keys(design.encoding.tracks).join(' '));
    }
    return result;
}
