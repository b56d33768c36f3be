using System.Text;
using System.Xml;

namespace MagSharp.PRNs;

/// <summary>
/// Low-level helpers for building raw PRN blobs (XML wrapper plus optional binary section and CRC).
/// </summary>
public static class PrnBuilder
{
    /// <summary>
    /// Builds a PRN blob from an arbitrary body writer. The body action should write XML elements *inside* the prn root.
    /// Example body: w => { w.WriteElementString("get-settings", "value"); }
    /// 
    /// Structure in the EDIcard:
    /// [XML bytes] + 0x00 [binary bytes] + [4-byte CRC32]
    /// </summary>
    /// <param name="guid">ID to set in the prn.</param>
    /// <param name="buildBody">Action that writes the body XML elements.</param>
    /// <param name="binarySize">Size hint for the binary section.</param>
    /// <param name="appendChecksum">Whether or not to CRC32 the result bytes.</param>
    /// <returns></returns>
    public static byte[] BuildPrn(Guid guid, Action<XmlWriter> buildBody, int binarySize = 0, bool appendChecksum = true)
    {
        // The root is written without a BOM and with tab indentation and LF line endings, so the
        // XML byte length stays predictable.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), // no BOM
            Indent = true,
            IndentChars = "\t", // matches EDIcard prn files
            OmitXmlDeclaration = false,
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Replace,
        };

        var dtNow = new DateTimeOffset(DateTime.UtcNow);
        // The time element holds Unix seconds in UTC, cast to int.
        int time = (int)dtNow.ToUnixTimeSeconds();

        using (var ms = new MemoryStream())
        {
            using (var w = XmlWriter.Create(ms, settings))
            {
                w.WriteStartDocument();

                // ----- Root -----
                w.WriteStartElement("prn");
                // Guid.ToString() gives the hyphenated "D" format, which GetId parses back.
                w.WriteElementString("id", guid.ToString());
                // binary-size is written exactly as the caller passes it. Callers that append data
                // afterwards must pass the exact total.
                w.WriteElementString("binary-size", binarySize.ToString());
                w.WriteElementString("time", time.ToString());

                // ----- Body -----
                buildBody(w);

                w.WriteEndElement(); // </prn>
                w.WriteEndDocument();
            }

            // ToArray is called after the writer is disposed, so the output has been flushed into
            // the stream.
            byte[] xmlBytes = ms.ToArray();

            // XML + null separator + binary
            byte[] result = new byte[xmlBytes.Length + 1];
            // The array is one byte larger than the XML and newly allocated, so its last byte is
            // the 0x00 separator between the XML and the binary data.
            Buffer.BlockCopy(xmlBytes, 0, result, 0, xmlBytes.Length);
            // Last byte is already 0x00 for separator

            if (appendChecksum)
            {
                // With a checksum, the result is XML, 0x00, then the CRC, and no binary data can
                // be added afterwards.
                return CalculateCRC32.AppendChecksum(result);
            }

            return result;
        }
    }

    /// <summary>
    /// Create a GET prn for one setting.
    /// </summary>
    public static byte[] CreateReadSettingPrn(Guid guid, string setting)
    {
        // A single param inside get. The printer replies with the value, which ReadValue can
        // extract.
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("get");
            w.WriteStartElement("param");
            w.WriteAttributeString("id", setting);
            w.WriteEndElement();
            w.WriteEndElement();
        }, 0, true);
    }

    /// <summary>
    /// Read many settings.
    /// </summary>
    public static byte[] CreateReadManySettingPrn(Guid guid, params string[] settings)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("get");

            // A null settings array gives an empty get element instead of throwing.
            if (settings != null)
            {
                foreach (var s in settings)
                {
                    w.WriteStartElement("param");
                    w.WriteAttributeString("id", s);
                    w.WriteEndElement();
                }
            }

            w.WriteEndElement();
        }, 0, true);
    }

    /// <summary>
    /// Sets a single setting.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <set>
    ///         <param id="setting">value</param>
    ///     </set>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="setting">Setting name used as the <c>param</c> id and value for the set request.</param>
    /// <param name="value">Value to set.</param>
    public static byte[] CreateSetSettingPrn(Guid guid, string setting, string value)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("set");
            w.WriteStartElement("param");
            w.WriteAttributeString("id", setting);
            // WriteString escapes XML special characters in the value.
            w.WriteString(value);
            w.WriteEndElement();
            w.WriteEndElement();
        });
    }

    /// <summary>
    /// Sets many settings at once.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <set>
    ///         <param id="foo">bar</param>
    ///         <param id="A">B</param>
    ///     </set>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="settings">Settings to set in the PRN.</param>
    public static byte[] CreateSetManySettingPrn(Guid guid, params (string Setting, string Value)[] settings)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("set");

            // A null settings array gives an empty set element.
            if (settings != null)
            {
                foreach ((string setting, string value) in settings)
                {
                    w.WriteStartElement("param");
                    w.WriteAttributeString("id", setting);
                    w.WriteString(value);
                    w.WriteEndElement();
                }
            }

            w.WriteEndElement(); // </set>
        });
    }

    /// <summary>
    /// Moves the card through the printer.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <card-move>
    ///         <action>eject</action>
    ///     </card-move>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="value">Action to send in the <c>card-move</c> command. Possible values: reset, landingzone, eject, intake, prepostprint, hibernate</param>
    public static byte[] CreateCardMoveCommandPrn(Guid guid, string value)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("card-move");
            w.WriteElementString("action", value);
            w.WriteEndElement(); // </card-move>
        });
    }

    /// <summary>
    /// Sends a power command.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <power-down>
    ///         <action>hibernate</action>
    ///     </power-down>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="value">Action to send for the <c>power-down</c> command. Possible values: cancel, quick, hibernate</param>
    public static byte[] CreatePowerPrn(Guid guid, string value)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("power-down");
            w.WriteElementString("action", value);
            w.WriteEndElement(); // </power-down>
        });
    }

    /// <summary>
    /// Sends an error-clear command.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <error-clear>
    ///         <action>hardware</action>
    ///     </error-clear>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="value">Action to send for the <c>error-clear</c> command. Possible values: hardware</param>
    public static byte[] CreateErrorClearPrn(Guid guid, string value)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("error-clear");
            w.WriteElementString("action", value);
            w.WriteEndElement(); // </error-clear>
        });
    }

    /// <summary>
    /// Sends a test-print command.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <test-print>
    ///         <test-id>0</test-id>
    ///     </test-print>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="value">Action to send for the <c>test-print</c> command. Possible values: 0, 1, 2, 10, 11, 12</param>
    public static byte[] CreateTestPrintPrn(Guid guid, string value)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("test-print");
            w.WriteElementString("test-id", value);
            w.WriteEndElement(); // </test-print>
        });
    }

    /// <summary>
    /// Sends a get-report command.
    ///
    /// Generates:
    /// <prn>
    ///     <id>...</id>
    ///     <binary-size>0</binary-size>
    ///     <get-report/>
    /// </prn>
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreateGetReportPrn(Guid guid)
    {
        return BuildPrn(guid, w =>
        {
            w.WriteStartElement("get-report");
            w.WriteEndElement(); // </get-report>
        });
    }

    // ==================== SMALL HELPERS ==============================

    /// <summary>Starts the cleaning rollers request. Generates a prn payload like: <start-clean-rollers/></summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreateStartCleanRollersPrn(Guid guid)
        => BuildPrn(guid, w => { w.WriteStartElement("start-clean-rollers"); w.WriteEndElement(); });

    /// <summary>Stops the cleaning rollers request. Generates a prn payload like: <stop-clean-rollers/></summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreateStopCleanRollersPrn(Guid guid)
        => BuildPrn(guid, w => { w.WriteStartElement("stop-clean-rollers"); w.WriteEndElement(); });

    /// <summary>Sends a keep-alive request. Generates a prn payload like: <keep-alive/></summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreateKeepAlivePrn(Guid guid)
        => BuildPrn(guid, w => { w.WriteStartElement("keep-alive"); w.WriteEndElement(); });

    /// <summary>Gets the HoloKote preview. Generates a prn payload like: <get-holokote-preview/></summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    /// <param name="slot">The slot we want the holokote preview for.</param>
    /// <param name="fullResolution">Whether or not we should be given a full-resolution file back.</param>
    public static byte[] CreateHoloKotePreviewPrn(Guid guid, int slot, bool fullResolution)
        => BuildPrn(guid, w => { 
            string res = fullResolution ? "full-resolution" : "thumbnail";
            w.WriteStartElement("get-holokote-preview");
            w.WriteElementString("slot", slot.ToString());
            w.WriteElementString("resolution", res);
            w.WriteEndElement(); 
        });

    /// <summary>Gets the print preview. Generates a prn payload like: <get-print-preview/></summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreatePrintPreviewPrn(Guid guid)
        => BuildPrn(guid, w => { w.WriteStartElement("get-print-preview"); w.WriteEndElement(); });

    /// <summary>Gets the printer wait. Generates a prn payload like: <wait-for-printer/></summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreateWaitForPrinterPrn(Guid guid)
        => BuildPrn(guid, w => { w.WriteStartElement("wait-for-printer"); w.WriteEndElement(); });

    public static byte[] CreateUpdateSslCertsPrn(
        Guid guid, 
        string sslPublic = "",
        string sslPrivate = "",
        string sslCa = "")
    {
        // Blank or whitespace strings are treated as absent. They produce no XML element and no
        // binary section.
        var pub = string.IsNullOrWhiteSpace(sslPublic) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(sslPublic);
        var priv = string.IsNullOrWhiteSpace(sslPrivate) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(sslPrivate);
        var ca = string.IsNullOrWhiteSpace(sslCa) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(sslCa);

        // include a trailing 0x00 per section when data present
        int totalBinary =
            pub.Length + priv.Length + ca.Length +
            (pub.Length != 0 ? 1 : 0) +
            (priv.Length != 0 ? 1 : 0) +
            (ca.Length != 0 ? 1 : 0);

        // The checksum is left off here so the certificate bytes can be appended before the single
        // CRC.
        var prnBytes = BuildPrn(
            guid,
            w =>
            {
                w.WriteStartElement("update-ssl-certs");

                // The empty marker elements tell the printer which sections follow. Their order
                // must match the order of the appends below.
                if (!string.IsNullOrWhiteSpace(sslPublic))
                {
                    w.WriteStartElement("ssl-public");
                    w.WriteEndElement();
                }
                if (!string.IsNullOrWhiteSpace(sslPrivate))
                {
                    w.WriteStartElement("ssl-private");
                    w.WriteEndElement();
                }
                if (!string.IsNullOrWhiteSpace(sslCa))
                {
                    w.WriteStartElement("ssl-ca");
                    w.WriteEndElement();
                }

                w.WriteEndElement(); // </update-ssl-certs>
            },
            binarySize: totalBinary,
            appendChecksum: false);

        // Append binaries
        using var ms = new MemoryStream();
        ms.Write(prnBytes, 0, prnBytes.Length);
        // Each section present is ended with 0x00, which matches the extra byte per section
        // counted in totalBinary.
        if (!string.IsNullOrWhiteSpace(sslPublic)) { ms.Write(pub, 0, pub.Length); ms.WriteByte(0x00); }
        if (!string.IsNullOrWhiteSpace(sslPrivate)) { ms.Write(priv, 0, priv.Length); ms.WriteByte(0x00); }
        if (!string.IsNullOrWhiteSpace(sslCa)) { ms.Write(ca, 0, ca.Length); ms.WriteByte(0x00); }

        return CalculateCRC32.AppendChecksum(ms.ToArray());
    }

    /// <summary>
    /// Creates the remove-ssl-certs prn. 
    /// 
    /// Not documented anywhere, but this payload restores the default SSL certificate to the printer.
    /// </summary>
    /// <param name="guid">ID to assign to this PRN payload (attached to the root element).</param>
    public static byte[] CreateRemoveSslCertsPrn(Guid guid)
        => BuildPrn(guid, w => { w.WriteStartElement("remove-ssl-certs"); w.WriteEndElement(); });

    public static byte[] CreateMultiApduPrn(Guid guid, params byte[][] apduCommands)
    {
        // An empty batch is rejected, so the multi-apdu element always has at least one entry.
        if (apduCommands == null || apduCommands.Length == 0)
            throw new ArgumentException("At least one APDU command must be provided.", nameof(apduCommands));

        // Calculate total binary size
        int totalBinarySize = apduCommands.Sum(apdu => apdu.Length);

        // Build XML structure with lengths
        var prnBytes = BuildPrn(guid, w =>
        {
            w.WriteStartElement("multi-apdu");
            // Only the lengths go into the XML. The receiver splits the concatenated binary using
            // these lengths, in this order.
            foreach (var apdu in apduCommands)
            {
                w.WriteStartElement("apdu");
                w.WriteElementString("length", apdu.Length.ToString());
                w.WriteEndElement(); // </apdu>
            }
            w.WriteEndElement(); // </multi-apdu>
        }, 
            totalBinarySize, 
            appendChecksum: true);

        // Exclude the length of the checksum so we can later calculate and append it.
        byte[] result = new byte[prnBytes.Length - 4];
        // The 4-byte CRC that BuildPrn added is dropped here, since it would sit before the APDU
        // bytes. The CRC is recalculated over the full payload below.
        Buffer.BlockCopy(prnBytes, 0, result, 0, result.Length);

        foreach (var apdu in apduCommands)
        {
            // Concat copies the buffer on every APDU, so the cost grows with the count times the
            // total size.
            result = result.Concat(apdu).ToArray();
        }
        
        return CalculateCRC32.AppendChecksum(result);
    }
}
