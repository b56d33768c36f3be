using MagSharp.Constants;
using MagSharp.Models.Responses;
using System.Text;
using System.Xml;

namespace MagSharp.PRNs;

/// <summary>
/// Provides utilities for reading and interpreting PRN (XML) payloads.
///
/// This includes extracting individual parameter values, parsing error responses,
/// and processing multi-APDU reply payloads where the XML exists followed by the
/// binary response.
/// </summary>
public static class PrnParser
{
    /// <summary>
    /// Gets a specific setting from the PRN xml
    /// </summary>
    /// <param name="xmlString">The PRN</param>
    /// <param name="setting">The specific setting to get</param>
    /// <returns>The value of a setting, or an empty string if it isn't found.</returns>
    public static string ReadValue(string xmlString, string setting)
    {
        // The text after </prn> (separator, binary and CRC) is cut off so that LoadXml sees
        // well-formed XML.
        var xmlCleaned = RemoveNullByteAndChecksum(xmlString);
        var doc = new XmlDocument();
        doc.LoadXml(xmlCleaned);

        foreach (XmlNode n in doc.SelectNodes("//param")!)
        {
            if (n.Attributes?["id"]?.Value == setting)
            {
                // The first param whose id matches wins. An empty string is returned both when the
                // param is missing and when its value is empty.
                return n.InnerText;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Gets multiple settings from the PRN xml
    /// </summary>
    /// <param name="xmlString">The PRN</param>
    /// <returns>The value of multiple settings.</returns>
    public static Dictionary<string, string> ReadManyValues(string xmlString)
    {
        var dict = new Dictionary<string, string>();
        var doc = new XmlDocument();
        doc.LoadXml(RemoveNullByteAndChecksum(xmlString));

        foreach (XmlNode n in doc.SelectNodes("//param")!)
        {
            if (n.Attributes != null)
            {
                // A param with no id is stored under the empty-string key. Duplicate ids keep the
                // last value.
                var id = n.Attributes["id"]?.Value ?? string.Empty;
                var value = n.InnerText;
                dict[id] = value;
            }
        }
        return dict;
    }

    /// <summary>
    /// Reads an <error> response and parses it into an ErrorInfo object.
    /// </summary>
    /// <param name="xmlString">The PRN</param>
    /// <returns>An ErrorInfo object.</returns>
    public static ErrorInfo ReadError(string xmlString)
    {
        var doc = new XmlDocument();
        doc.LoadXml(RemoveNullByteAndChecksum(xmlString));

        var node = doc.SelectSingleNode("//error");
        if (node == null) return new ErrorInfo();

        // The error text is expected as tab-separated fields: "major:minor", an unused field, the
        // message, a retry flag and a cancel flag. Fewer fields throw an index error. The retry
        // and cancel flags count as true when their field is non-empty.
        var errNumBody = node.InnerText.Split('\t');
        var errNums = errNumBody[0].Split(':');

        return new ErrorInfo
        {
            MajorCode = int.Parse(errNums[0]),
            MinorCode = int.Parse(errNums[1]),
            Message = errNumBody[2],
            CanRetry = !string.IsNullOrEmpty(errNumBody[3]),
            CanCancel = !string.IsNullOrEmpty(errNumBody[4])
        };
    }

    /// <summary>
    /// Gets the binary sizes from the PRN's xml.
    /// </summary>
    /// <param name="xmlString">The PRN</param>
    /// <returns>A list of binary sizes in the order they appear.</returns>
    public static List<int> GetBinarySizes(string xmlString)
    {
        var sizes = new List<int>();
        var doc = new XmlDocument();
        doc.LoadXml(RemoveNullByteAndChecksum(xmlString));

        foreach (XmlNode n in doc.SelectNodes("//binary-size")!)
        {
            // Non-numeric sizes are skipped, so the list can be shorter than the number of
            // binary-size nodes.
            if (int.TryParse(n.InnerText, out int val))
            {
                sizes.Add(val);
            }
        }
        return sizes;
    }

    /// <summary>
    /// Returns the InnerText of a specific node (like "status" or "model").
    /// </summary>
    /// <param name="xmlString">The PRN</param>
    /// <param name="node">The node to get the value of.</param>
    /// <returns>The value of the node, or an empty string if not found or node is empty.</returns>
    public static string GetNodeValue(string xmlString, string node)
    {
        var doc = new XmlDocument();
        doc.LoadXml(RemoveNullByteAndChecksum(xmlString));

        // The node name is put straight into the XPath, so names with XPath syntax change the
        // query.
        var nd = doc.SelectSingleNode($"//{node}");
        return nd?.InnerText ?? string.Empty;
    }

    /// <summary>
    /// Returns the guid from then id node, or an empty guid if not found.
    /// </summary>
    /// <param name="xmlString">The PRN</param>
    public static Guid GetId(string xmlString)
    {
        var doc = new XmlDocument();
        doc.LoadXml(RemoveNullByteAndChecksum(xmlString));

        var nd = doc.SelectSingleNode("//id");
        if (nd != null)
        {
            // A malformed id throws FormatException instead of returning Guid.Empty.
            return new Guid(nd.InnerText);
        }
        return Guid.Empty;
    }

    /// <summary>
    /// Translates a DPI string ("150x150" or "300") into (int,int).
    /// </summary>
    public static (int, int) GetDpiValues(string dpi)
    {
        var parts = dpi.ToLower().Split('x');
        string x = parts[0].Trim();
        // A single value such as "300" is used for both axes.
        string y = (parts.Length > 1) ? parts[1].Trim() : x;

        return (int.Parse(x), int.Parse(y));
    }

    // ----------------------- MULTI APDU PARSER ------------------------
    /// <summary>
    /// Parses a multi-apdu response: "XML" followed directly by raw bytes.
    /// </summary>
    public static byte[][] ParseMultiApduResponse(byte[] responsePrn)
    {
        // 1. Extract the XML portion (raw bytes up to first 0x00)
        string xml = RemoveNullByteAndChecksum(System.Text.Encoding.UTF8.GetString(responsePrn));
        var doc = new XmlDocument();
        doc.LoadXml(xml);

        // This assumes the decoded XML re-encodes to the same byte count as the raw bytes. The +1
        // skips the 0x00 separator. For example, 200 XML bytes put the first APDU at offset 201.
        int headerLen = System.Text.Encoding.UTF8.GetByteCount(xml) + 1;    // XML + separator null

        // 2. Extract the <multi-apdu-response> with APDU lengths
        XmlNodeList? nodes = doc.SelectNodes("//multi-apdu-response/apdu");
        byte[][] responses = new byte[nodes?.Count ?? 0][];

        int offset = headerLen;
        for (int i = 0; i < nodes?.Count; i++)
        {
            int len = int.Parse(nodes[i]!.SelectSingleNode("length")!.InnerText);
            responses[i] = new byte[len];

            // Lengths larger than the remaining bytes throw. The trailing CRC is not checked.
            Array.Copy(responsePrn, offset, responses[i], 0, len);

            offset += len;
        }

        return responses;
    }

    // --------------------- UTILITY -------------------------------

    /// <summary>
    /// Cuts the string off after the closing prn tag, dropping the null separator
    /// and any binary/checksum data that follows the XML.
    /// </summary>
    private static string RemoveNullByteAndChecksum(string xmlString)
    {
        // This searches for the first "</prn>", which must be the root's closing tag. Input
        // without it is returned unchanged.
        int index = xmlString.IndexOf("</prn>");
        if (index == -1) return xmlString;

        return xmlString.Substring(0, index + "</prn>".Length);
    }
}
