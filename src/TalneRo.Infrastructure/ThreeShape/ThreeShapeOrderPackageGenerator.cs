/*
 * Turns a Shining 3D dental case into a zipped 3Shape order package (.3OXZ). The package holds a
 * UTF-16 order XML, a small UTF-8 info file, both jaw scans under fixed names, a printable HTML
 * order form and the case's source files. TryBuild dispatches by platform. The Shining path reads
 * the order JSON and the second JSON document embedded in its content property. From these it
 * derives teeth, dates, shade, names and bridge status, turns each tooth into a ToothMapping, and
 * feeds those values to the XML and HTML builders. It then writes every entry into one in-memory
 * archive. A missing order file, no teeth, or a missing upper or lower scan each make the build
 * return null rather than a partial package.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalneRo.Core.Cases;

namespace TalneRo.Infrastructure.ThreeShape;

/// <summary>
/// Every helper is static and the only instance method just dispatches, so one instance holds no
/// state and can serve any number of cases.
/// </summary>
public sealed class ThreeShapeOrderPackageGenerator
{
    /// <summary>
    /// Used when the caller passes a null or blank path; the path is only written into the order
    /// XML and the printable form, never opened here.
    /// </summary>
    public const string DefaultLabConfigurationPath = @"C:\ProgramData\TalneRo\3Shape\LabConfig.dme";

    /// <summary>
    /// Matches an FDI permanent-tooth number (quadrant 1–4, position 1–8) that is not part of a
    /// longer digit run. In "crown 14 and 2024", 14 matches, but the 20 and 24 inside 2024 do not,
    /// because of the lookarounds.
    /// </summary>
    private static readonly Regex FdiToothRegex = new(@"(?<!\d)([1-4][1-8])(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// Only Shining 3D cases produce a package; every other platform yields null.
    /// </summary>
    public CaseFile? TryBuild(DentalCase dentalCase, string? labConfigurationPath = null)
    {
        if (dentalCase.Platform == LabPlatform.Shining3D)
            return TryBuildShining3D(dentalCase, labConfigurationPath);

        return null;
    }

    private static CaseFile? TryBuildShining3D(DentalCase dentalCase, string? labConfigurationPath)
    {
        // The first Source file named Shining3D-order-*.json, compared without case, is the order;
        // the remaining Source files are copied into the package later.
        var orderFile = dentalCase.Files.FirstOrDefault(file =>
            file.Kind == CaseFileKind.Source
            && file.FileName.StartsWith("Shining3D-order-", StringComparison.OrdinalIgnoreCase)
            && file.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));

        if (orderFile is null)
            return null;

        // The order file must be valid JSON, since JsonDocument.Parse throws on malformed text
        // instead of returning null. Both documents are disposed at method end, so their elements
        // are only used inside this method.
        using var orderJson = JsonDocument.Parse(orderFile.Content);
        // Null when content is absent, blank or unparseable; every reader below accepts a null
        // content element.
        using var contentJson = TryParseContentJson(orderJson.RootElement);
        var content = contentJson?.RootElement;
        // Duplicates are removed case-insensitively, keeping first-seen order, which later becomes
        // each mapping's Index.
        var teeth = ReadTeeth(orderJson.RootElement, content).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (teeth.Length == 0)
            return null;

        // Both arches are required because one scan becomes the preparation and the other the
        // antagonist.
        var upperScan = FindScan(dentalCase.Files, upper: true);
        var lowerScan = FindScan(dentalCase.Files, upper: false);
        if (upperScan is null || lowerScan is null)
            return null;

        var generatedAt = DateTimeOffset.UtcNow;
        // The fallback is the case's received date at local midnight converted to UTC, so in a
        // UTC+1 zone it becomes 23:00 UTC on the previous day.
        var createdUtc = ReadDate(orderJson.RootElement, "createOn") ?? dentalCase.ReceivedOn.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        // The delivery date falls back first to content.baseInfo.expectedDeliveryDate, then to
        // seven days after generation time.
        var deliveryUtc = ReadDate(orderJson.RootElement, "expectedDeliveryTime")
            ?? ReadNestedDate(content, "baseInfo", "expectedDeliveryDate")
            ?? generatedAt.AddDays(7).UtcDateTime;

        // Order-level notes win over the content note. FirstText never returns null, which the
        // bridge regex below relies on.
        var notes = FirstText(ReadString(orderJson.RootElement, "notes"), ReadString(content, "note"));
        var shade = FirstText(ReadString(content, "shade"));
        // An empty shade gives an empty colour id and display name.
        var color = ResolveColor(shade);
        // The name falls back to the case's patient name, then to a literal whose first word
        // becomes the last name.
        var patient = SplitPatientName(FirstText(ReadNestedString(orderJson.RootElement, "patient", "name"), dentalCase.PatientName, "Patient Unknown"));
        var dentistName = FirstText(ReadNestedString(orderJson.RootElement, "doctor", "name"), ReadNestedString(orderJson.RootElement, "doctor", "doctorName"), dentalCase.DentistName);
        var labName = FirstText(ReadNestedString(orderJson.RootElement, "lab", "name"), "RENTEVIK LABO");
        // Arch order, which is the Universal number's order (18→1 … 11→8, 21→9 … 28→16). A tooth
        // that is not an integer sorts last via int.MaxValue.
        var sortedTeeth = teeth.OrderBy(tooth => int.TryParse(ConvertFdiToUniversal(tooth), NumberStyles.Integer, CultureInfo.InvariantCulture, out var universal) ? universal : int.MaxValue).ToArray();
        // A bridge needs at least three teeth plus the whole word bridge or pont in the notes. Two
        // teeth with "bridge" stay separate crowns, and "pontic" does not match \bpont\b because
        // no word boundary follows pont.
        var isBridge = sortedTeeth.Length >= 3 && Regex.IsMatch(notes, @"\bbridge\b|\bpont\b", RegexOptions.IgnoreCase);
        // Pontics are every tooth strictly between the first and last in arch order. For example,
        // 14,15,16 gives pontic 15, and 12,11,21 gives pontic 11.
        var pontics = isBridge && sortedTeeth.Length > 2
            ? sortedTeeth.Skip(1).Take(sortedTeeth.Length - 2).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];
        // Mappings follow the deduplicated reading order, not arch order, so Index 0 is the first
        // tooth read. Per-tooth source fields come from the matching content.tooths entry, or are
        // empty when there is none.
        var mappings = teeth.Select((tooth, index) =>
        {
            var toothContent = FindContentTooth(content, tooth);
            var pontic = pontics.Contains(tooth);
            // Bridge teeth get the monolithic zirconia crown or pontic type id, while a non-bridge
            // tooth gets the _Crown variant; typeClass marks pontics as CrownPontic.
            var typeId = isBridge
                ? (pontic ? "Pontic Zirconia_monolithic" : "Crown Zirconia_monolithic")
                : "Crown Zirconia_monolithic_Crown";
            var typeClass = isBridge
                ? (pontic ? "CrownPontic" : "Crown")
                : "Crown";
            return new ToothMapping(
                index,
                tooth,
                ConvertFdiToUniversal(tooth),
                typeId,
                typeClass,
                "Zirconia_monolithic",
                "Zirconia monolithic",
                FirstText(ReadString(toothContent, "preparationType")),
                FirstText(ReadString(toothContent, "reconstructionType")),
                FirstText(ReadString(toothContent, "material"), ReadString(orderJson.RootElement, "materials")),
                FirstText(ReadString(toothContent, "materialName")),
                pontic);
        }).ToArray();
        // Universal numbers 17–32 are lower-arch teeth, so one lower tooth makes the lower scan
        // the preparation; with teeth in both arches the lower scan still wins. Non-numeric teeth
        // never count.
        var isLowerPreparation = mappings.Any(mapping => int.TryParse(mapping.Universal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var universal) && universal is >= 17 and <= 32);
        // A bridge is sent as one model element listing every tooth; otherwise each tooth gets its
        // own element.
        var modelElementMode = isBridge ? "Single" : "Separate";

        // Scans are stored under fixed entry names; any extension other than .stl is labelled
        // .ply.
        var upperEntry = "UpperJawScan" + NormalizeScanExtension(upperScan.FileName);
        var lowerEntry = "LowerJawScan" + NormalizeScanExtension(lowerScan.FileName);
        // The patient part is last name first, matching the order XML's patient fields.
        var packageFileName = BuildPackageFileName(dentistName, patient.LastName + " " + patient.FirstName);
        // These GUIDs are fresh on every call. The message GUID names the .3OX entry, and
        // FileStructureInfo records it together with the order GUID.
        var messageGuid = Guid.NewGuid().ToString();
        var orderGuid = Guid.NewGuid().ToString();
        // Identifiers come from the order JSON when present. The clinic id tries the case's
        // external order id before a random GUID.
        var patientGuid = FirstText(ReadNestedString(orderJson.RootElement, "patient", "id"), Guid.NewGuid().ToString());
        var clinicGuid = FirstText(ReadNestedString(orderJson.RootElement, "hospital", "orgID"), dentalCase.ExternalOrderId, Guid.NewGuid().ToString());
        var operatorGuid = FirstText(ReadNestedString(orderJson.RootElement, "doctor", "id"), ReadNestedString(orderJson.RootElement, "creator", "id"), Guid.NewGuid().ToString());
        var configurationPath = string.IsNullOrWhiteSpace(labConfigurationPath) ? DefaultLabConfigurationPath : labConfigurationPath;

        // The form and the XML are built from the same mappings, so both list teeth in the same
        // order.
        var printableHtml = BuildPrintableOrderForm(dentalCase, dentistName, patient, notes, shade, mappings, configurationPath);
        var orderXml = BuildOrderXml(dentalCase, patient, dentistName, labName, notes, color, mappings, isLowerPreparation, isBridge, modelElementMode, upperEntry, lowerEntry, messageGuid, orderGuid, patientGuid, clinicGuid, operatorGuid, createdUtc, deliveryUtc, orderFile.FileName, configurationPath);

        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive writes the zip's central directory, so ToArray must run after the using block.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Encoding.Unicode is UTF-16 little-endian, matching the utf-16 declaration in the XML
            // text.
            AddEntry(archive, $"{messageGuid}.3OX", Encoding.Unicode.GetBytes(orderXml));
            AddEntry(archive, "FileStructureInfo.xml", Encoding.UTF8.GetBytes(BuildFileStructureInfo(messageGuid, orderGuid, generatedAt)));
            AddEntry(archive, upperEntry, upperScan.Content);
            AddEntry(archive, lowerEntry, lowerScan.Content);
            AddEntry(archive, "PrintableOrderForm/PrintableOrderForm.html", Encoding.UTF8.GetBytes(printableHtml));
            AddEntry(archive, $"Source/{orderFile.FileName}", orderFile.Content);
            // All other Source files are copied too. The order file is skipped by case-insensitive
            // name so it is not added twice.
            foreach (var extraSource in dentalCase.Files.Where(file => file.Kind == CaseFileKind.Source))
            {
                if (!string.Equals(extraSource.FileName, orderFile.FileName, StringComparison.OrdinalIgnoreCase))
                    AddEntry(archive, $"Source/{extraSource.FileName}", extraSource.Content);
            }
        }

        return new CaseFile(packageFileName, CaseFileKind.ThreeShapeOrder, zip.ToArray());
    }

    /// <summary>
    /// Returns the parsed content document, or null when content is missing or not valid JSON; the
    /// caller owns and disposes it. If content is already a JSON object rather than a string,
    /// ReadString returns its raw text, so it still parses.
    /// </summary>
    private static JsonDocument? TryParseContentJson(JsonElement order)
    {
        var raw = ReadString(order, "content");
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Malformed content is treated like absent content instead of failing the whole build.
        try { return JsonDocument.Parse(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Prefers the structured content.tooths list and takes its values as-is. Only when that list
    /// yields nothing does it search the order's tooths and notes text with FdiToothRegex. For
    /// example, with no content and notes "bridge 14 15 16", it returns 14, 15 and 16. Results may
    /// repeat; the caller removes duplicates.
    /// </summary>
    private static IReadOnlyList<string> ReadTeeth(JsonElement order, JsonElement? content)
    {
        var result = new List<string>();
        if (content is { ValueKind: JsonValueKind.Object } contentObject && contentObject.TryGetProperty("tooths", out var tooths) && tooths.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in tooths.EnumerateArray())
            {
                // number is tried before toothNumber, and numeric JSON values arrive as their raw
                // text.
                var tooth = FirstText(ReadString(item, "number"), ReadString(item, "toothNumber"));
                if (!string.IsNullOrWhiteSpace(tooth))
                    result.Add(tooth);
            }
        }

        if (result.Count == 0)
        {
            // A null field is searched as an empty string and adds nothing.
            foreach (var value in new[] { ReadString(order, "tooths"), ReadString(order, "notes") })
            {
                foreach (Match match in FdiToothRegex.Matches(value ?? string.Empty))
                    result.Add(match.Groups[1].Value);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first Scan file whose lowercased name contains an upper-arch keyword (upper,
    /// maxilla, haut) or a lower-arch one (lower, mandib, bas). Matching is by substring, and null
    /// means no scan qualified.
    /// </summary>
    private static CaseFile? FindScan(IEnumerable<CaseFile> files, bool upper)
        => files.FirstOrDefault(file =>
        {
            if (file.Kind != CaseFileKind.Scan)
                return false;
            var name = file.FileName.ToLowerInvariant();
            return upper
                ? name.Contains("upper") || name.Contains("maxilla") || name.Contains("haut")
                : name.Contains("lower") || name.Contains("mandib") || name.Contains("bas");
        });

    /// <summary>
    /// Looks up the content.tooths entry whose number or toothNumber equals toothNumber, ignoring
    /// case. It uses the same field order as ReadTeeth, so a tooth read there is found again.
    /// Returns null when content has no tooths array or nothing matches.
    /// </summary>
    private static JsonElement? FindContentTooth(JsonElement? content, string toothNumber)
    {
        if (content is not { ValueKind: JsonValueKind.Object } obj || !obj.TryGetProperty("tooths", out var tooths) || tooths.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var tooth in tooths.EnumerateArray())
        {
            if (string.Equals(FirstText(ReadString(tooth, "number"), ReadString(tooth, "toothNumber")), toothNumber, StringComparison.OrdinalIgnoreCase))
                return tooth;
        }
        return null;
    }

    /// <summary>
    /// Builds the 3OX order message as one interpolated string. Free text goes through EscapeXml,
    /// while generated GUIDs, formatted dates, the mode string and booleans are inserted directly.
    /// </summary>
    private static string BuildOrderXml(
        DentalCase dentalCase,
        PatientName patient,
        string dentistName,
        string labName,
        string notes,
        ThreeShapeColor color,
        IReadOnlyList<ToothMapping> mappings,
        bool isLowerPreparation,
        bool isBridge,
        string modelElementMode,
        string upperEntry,
        string lowerEntry,
        string messageGuid,
        string orderGuid,
        string patientGuid,
        string clinicGuid,
        string operatorGuid,
        DateTime createdUtc,
        DateTime deliveryUtc,
        string orderJsonFileName,
        string labConfigurationPath)
    {
        // Both dates become UTC text in the form yyyy-MM-ddTHH:mm:ssZ.
        var created = FormatUtc(createdUtc);
        var delivery = FormatUtc(deliveryUtc);
        // The preparation scan is the arch holding the work (lower when isLowerPreparation, else
        // upper), and the other scan is the antagonist. The lines carry fixed indentation and CRLF
        // so they nest inside ScanFiles.
        var scanFilesXml = isLowerPreparation
            ? $"                      <ScanFile scanProcessState=\"Unprepared\" fileType=\"Preparation\" path=\"{EscapeXml(lowerEntry)}\" />\r\n                      <ScanFile scanProcessState=\"Unprepared\" fileType=\"Antagonist\" path=\"{EscapeXml(upperEntry)}\" />"
            : $"                      <ScanFile scanProcessState=\"Unprepared\" fileType=\"Preparation\" path=\"{EscapeXml(upperEntry)}\" />\r\n                      <ScanFile scanProcessState=\"Unprepared\" fileType=\"Antagonist\" path=\"{EscapeXml(lowerEntry)}\" />";
        // Any mode other than Single gives separate elements.
        var modelElementsXml = modelElementMode == "Single"
            ? BuildSingleModelElementXml(mappings, color, scanFilesXml, created, delivery, isBridge)
            : BuildSeparateModelElementsXml(mappings, color, scanFilesXml, created, delivery, isBridge);
        // Per-tooth keys embed the mapping index, e.g. TalneRoTooth0Fdi, so each key is unique
        // within the order.
        var toothAdditionalInfoXml = string.Join(Environment.NewLine, mappings.Select(mapping =>
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}Fdi\" value=\"{EscapeXml(mapping.Fdi)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}Universal\" value=\"{EscapeXml(mapping.Universal)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}SourcePreparationType\" value=\"{EscapeXml(mapping.SourcePreparationType)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}SourceReconstructionType\" value=\"{EscapeXml(mapping.SourceReconstructionType)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}SourceMaterial\" value=\"{EscapeXml(mapping.SourceMaterial)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}SourceMaterialName\" value=\"{EscapeXml(mapping.SourceMaterialName)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}InferredPontic\" value=\"{mapping.IsPontic}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}TargetTypeID\" value=\"{EscapeXml(mapping.TypeId)}\" datatype=\"string\" />\r\n" +
            $"              <AdditionalInfoItem key=\"TalneRoTooth{mapping.Index}TargetMaterialID\" value=\"{EscapeXml(mapping.MaterialId)}\" datatype=\"string\" />"));
        // Uses the first non-blank of visible platform code, external order id and local case
        // code, so code ABC gives AUTO-SHINING-ABC; with all three blank only the prefix remains.
        var orderNo = "AUTO-SHINING-" + FirstText(dentalCase.VisiblePlatformCode, dentalCase.ExternalOrderId, dentalCase.LocalCaseCode);

        // The raw string's content starts at column 0 because the closing quotes do. The bool
        // values render as True or False through their default ToString. The attachment path here
        // uses a backslash, while AddEntry stores zip entry names with forward slashes.
        return $"""
<?xml version="1.0" encoding="utf-16"?>
<OrderExchangeMessage xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" type="AddOrder" version="6.0.6.6" xmlns="http://schemas.3shape.com/3OX/OrderInterface/2011/01">
  <Command>
    <AddOrderRequest>
      <Order>
        <Creator accountID="{EscapeXml(clinicGuid)}" communicateClientDatabaseID="{EscapeXml(clinicGuid)}" />
        <UpdateAuthor userId="{EscapeXml(operatorGuid)}" treatmentGroupId="{EscapeXml(clinicGuid)}" companyId="{EscapeXml(clinicGuid)}" />
        <OrderID>{orderGuid}</OrderID>
        <PatientId>{EscapeXml(patientGuid)}</PatientId>
        <Origin>
          <Country>FR</Country>
          <Version>15</Version>
        </Origin>
        <Previous>00000000-0000-0000-0000-000000000000</Previous>
        <CommunicateOrderState>
          <State>Scanned</State>
          <Flag>Sent</Flag>
        </CommunicateOrderState>
        <Actors>
          <Actor accountID="{EscapeXml(clinicGuid)}" accountIdType="TreatmentGroup">
            <Roles>
              <Role>Scanner</Role>
              <Role>Doctor</Role>
            </Roles>
          </Actor>
          <Actor accountID="LAB_ACCOUNT_ID_PLACEHOLDER" accountIdType="TreatmentGroup">
            <Roles>
              <Role>Designer</Role>
            </Roles>
          </Actor>
        </Actors>
        <InnerOrder>
          <RestorationOrder>
            <OrderInfo>
              <ThreeShapeOrderNo>{EscapeXml(orderNo)}</ThreeShapeOrderNo>
              <Patient_LastName>{EscapeXml(patient.LastName)}</Patient_LastName>
              <Patient_FirstName>{EscapeXml(patient.FirstName)}</Patient_FirstName>
              <LabID>LAB_ACCOUNT_ID_PLACEHOLDER</LabID>
              <LabName>{EscapeXml(labName)}</LabName>
              <ClinicID>{EscapeXml(clinicGuid)}</ClinicID>
              <Comments>{EscapeXml(notes)}</Comments>
              <OperatorID>{EscapeXml(operatorGuid)}</OperatorID>
              <LabOperator>TalneRo</LabOperator>
              <OrderImportance>Normal</OrderImportance>
              <RelativePos>True</RelativePos>
              <OrderRelativePositionClass>Sectioned</OrderRelativePositionClass>
              <ScanSource>Shining</ScanSource>
              <DeliveryDate>{delivery}</DeliveryDate>
            </OrderInfo>
            <AdditionalOrderInfo>
              <AdditionalInfoItem key="A2F93EF0-C088-43C8-A7BF-732B9430B580" value="DigitalImpression" datatype="string" />
              <AdditionalInfoItem key="PrintableOrderForm" value="PrintableOrderForm\PrintableOrderForm.html" datatype="string" />
              <AdditionalInfoItem key="PatientGuid" value="{EscapeXml(patientGuid)}" datatype="string" />
              <AdditionalInfoItem key="TalneRoPlatform" value="{EscapeXml(dentalCase.Platform.DisplayName())}" datatype="string" />
              <AdditionalInfoItem key="TalneRoVisiblePlatformCode" value="{EscapeXml(dentalCase.VisiblePlatformCode)}" datatype="string" />
              <AdditionalInfoItem key="TalneRoExternalOrderId" value="{EscapeXml(dentalCase.ExternalOrderId)}" datatype="string" />
              <AdditionalInfoItem key="TalneRoSourceComment" value="{EscapeXml(notes)}" datatype="string" />
              <AdditionalInfoItem key="TalneRoLabProfile" value="RentevikLabo" datatype="string" />
              <AdditionalInfoItem key="TalneRoLabConfigurationPath" value="{EscapeXml(labConfigurationPath)}" datatype="string" />
              <AdditionalInfoItem key="TalneRoGenerateDigitalModels" value="True" datatype="string" />
              <AdditionalInfoItem key="TalneRoShiningModelElementMode" value="{modelElementMode}" datatype="string" />
              <AdditionalInfoItem key="TalneRoShiningBridgeFromNotes" value="{isBridge}" datatype="string" />
{toothAdditionalInfoXml}
            </AdditionalOrderInfo>
            <ModelElements>
{modelElementsXml}
            </ModelElements>
            <Attachments />
          </RestorationOrder>
        </InnerOrder>
        <Comments />
        <Attachments>
          <Attachment>
            <ID>{Guid.NewGuid()}</ID>
            <Name>{EscapeXml(orderJsonFileName)}</Name>
            <Path>Source\{EscapeXml(orderJsonFileName)}</Path>
            <Timestamp>{FormatUtc(DateTime.UtcNow)}</Timestamp>
            <AttachmentType>File</AttachmentType>
          </Attachment>
        </Attachments>
        <ApprovalRequirements>
          <RequireScanApproval>true</RequireScanApproval>
          <RequireMargineLineApproval>false</RequireMargineLineApproval>
          <RequireDesignApproval>false</RequireDesignApproval>
        </ApprovalRequirements>
        <Approvals />
      </Order>
    </AddOrderRequest>
  </Command>
</OrderExchangeMessage>
""";
    }

    /// <summary>
    /// Emits one ModelElement per tooth, with its own TypeID and the mapping index as
    /// ModelElementIndex. The LinkID and LinkTypeClass lines appear only when isBridge, each
    /// carrying its own line break, so omitting them leaves no blank line.
    /// </summary>
    private static string BuildSeparateModelElementsXml(IReadOnlyList<ToothMapping> mappings, ThreeShapeColor color, string scanFilesXml, string createdText, string deliveryText, bool isBridge)
        => string.Join(Environment.NewLine, mappings.Select(mapping =>
            $"""
            <ModelElement>
              <TypeIDs>
                <TypeID typeID="{EscapeXml(mapping.TypeId)}" uNN="{EscapeXml(mapping.Universal)}" typeClass="{EscapeXml(mapping.TypeClass)}" />
              </TypeIDs>
              <ModelElementIndex>{mapping.Index}</ModelElementIndex>
              <Color displayName="{EscapeXml(color.DisplayName)}">{EscapeXml(color.Id)}</Color>
              <Material displayName="{EscapeXml(mapping.MaterialDisplayName)}">{EscapeXml(mapping.MaterialId)}</Material>
              <NoOfUnits>1</NoOfUnits>
{(isBridge ? "                <LinkID>LinkTypeConnector6</LinkID>" + Environment.NewLine : string.Empty)}              <OrderDate>{createdText}</OrderDate>
              <ShipmentDate>{createdText}</ShipmentDate>
              <DeliveryDate>{deliveryText}</DeliveryDate>
              <ScanModule>DigitalImpression</ScanModule>
              <ScanFiles>
{scanFilesXml}
              </ScanFiles>
              <ManufacturerID />
              <ProcessStatusID>Scanned</ProcessStatusID>
{(isBridge ? "                <LinkTypeClass>Connector</LinkTypeClass>" + Environment.NewLine : string.Empty)}            </ModelElement>
"""));

    /// <summary>
    /// Packs all teeth into one ModelElement with index 0, one TypeID per tooth and NoOfUnits equal
    /// to the tooth count; three bridge teeth give three TypeIDs and NoOfUnits 3.
    /// </summary>
    private static string BuildSingleModelElementXml(IReadOnlyList<ToothMapping> mappings, ThreeShapeColor color, string scanFilesXml, string createdText, string deliveryText, bool isBridge)
    {
        var typeIds = string.Join(Environment.NewLine, mappings.Select(mapping =>
            $"                              <TypeID typeID=\"{EscapeXml(mapping.TypeId)}\" uNN=\"{EscapeXml(mapping.Universal)}\" typeClass=\"{EscapeXml(mapping.TypeClass)}\" />"));
        var linkId = isBridge ? "              <LinkID>LinkTypeConnector6</LinkID>" + Environment.NewLine : string.Empty;
        var linkTypeClass = isBridge ? "              <LinkTypeClass>Connector</LinkTypeClass>" + Environment.NewLine : string.Empty;
        // The material comes from the first mapping. First throws on an empty list, which the
        // caller prevents by returning early when no teeth are found.
        var material = mappings.First();

        return $"""
            <ModelElement>
              <TypeIDs>
{typeIds}
              </TypeIDs>
              <ModelElementIndex>0</ModelElementIndex>
              <Color displayName="{EscapeXml(color.DisplayName)}">{EscapeXml(color.Id)}</Color>
              <Material displayName="{EscapeXml(material.MaterialDisplayName)}">{EscapeXml(material.MaterialId)}</Material>
              <NoOfUnits>{mappings.Count}</NoOfUnits>
{linkId}              <OrderDate>{createdText}</OrderDate>
              <ShipmentDate>{createdText}</ShipmentDate>
              <DeliveryDate>{deliveryText}</DeliveryDate>
              <ScanModule>DigitalImpression</ScanModule>
              <ScanFiles>
{scanFilesXml}
              </ScanFiles>
              <ManufacturerID />
              <ProcessStatusID>Scanned</ProcessStatusID>
{linkTypeClass}            </ModelElement>
""";
    }

    /// <summary>
    /// Builds a readable HTML summary with one table row per tooth. EscapeXml serves for HTML text
    /// because it escapes the same markup characters.
    /// </summary>
    private static string BuildPrintableOrderForm(DentalCase dentalCase, string dentistName, PatientName patient, string notes, string shade, IReadOnlyList<ToothMapping> mappings, string labConfigurationPath)
    {
        var rows = string.Join(Environment.NewLine, mappings.Select(mapping =>
            $"<tr><td>{EscapeXml(mapping.Fdi)}</td><td>{EscapeXml(mapping.Universal)}</td><td>{EscapeXml(mapping.SourcePreparationType)}</td><td>{EscapeXml(mapping.SourceMaterial)}</td><td>{EscapeXml(mapping.SourceMaterialName)}</td><td>{EscapeXml(mapping.TypeId)}</td><td>{EscapeXml(mapping.MaterialId)}</td></tr>"));

        // The CSS is spliced in as a nested non-interpolated raw string; in this single-$
        // interpolated string its braces would otherwise be read as interpolation holes.
        return $"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <title>TalneRo Shining Order - {EscapeXml(patient.LastName)} {EscapeXml(patient.FirstName)}</title>
  <style>
{"""
body { font-family: Arial, sans-serif; color: #222; margin: 24px; line-height: 1.35; }
h1 { font-size: 22px; margin: 0 0 12px; }
h2 { font-size: 16px; margin: 22px 0 8px; border-bottom: 1px solid #ccc; padding-bottom: 4px; }
table { border-collapse: collapse; width: 100%; margin-top: 8px; }
th, td { border: 1px solid #ccc; padding: 6px 8px; text-align: left; vertical-align: top; }
th { background: #f3f3f3; }
"""}
  </style>
</head>
<body>
  <h1>Bon de commande TalneRo / Shining 3D</h1>
  <p><strong>Patient :</strong> {EscapeXml(patient.LastName)} {EscapeXml(patient.FirstName)}</p>
  <p><strong>Dentiste :</strong> {EscapeXml(dentistName)}</p>
  <p><strong>Code plateforme :</strong> {EscapeXml(dentalCase.TrackingCode)}</p>
  <p><strong>Note :</strong> {EscapeXml(notes)}</p>
  <p><strong>Teinte :</strong> {EscapeXml(shade)}</p>
  <p><strong>Source scan :</strong> Shining</p>
  <p><strong>Configuration 3Shape :</strong> {EscapeXml(labConfigurationPath)}</p>
  <h2>Elements</h2>
  <table>
    <thead>
      <tr><th>Dent FDI</th><th>Dent universelle</th><th>Prep Shining</th><th>Materiau Shining</th><th>Nom materiau Shining</th><th>TypeID 3Shape</th><th>MaterialID 3Shape</th></tr>
    </thead>
    <tbody>
      {rows}
    </tbody>
  </table>
</body>
</html>
""";
    }

    /// <summary>
    /// The $$ prefix makes single braces literal and {{ }} mark the holes; the time is written in
    /// UTC with a Z suffix.
    /// </summary>
    private static string BuildFileStructureInfo(string messageGuid, string orderGuid, DateTimeOffset generatedAt)
        => $$"""
<?xml version="1.0" encoding="utf-8"?>
<TalneRo3Oxz>
  <GeneratedAt>{{generatedAt.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}}</GeneratedAt>
  <MessageGuid>{{messageGuid}}</MessageGuid>
  <OrderGuid>{{orderGuid}}</OrderGuid>
</TalneRo3Oxz>
""";

    /// <summary>
    /// Backslashes become forward slashes, the separator zip entry names use, so Source\a.json is
    /// stored as Source/a.json. The entry stream is closed before returning, because Create mode
    /// allows only one open entry at a time.
    /// </summary>
    private static void AddEntry(ZipArchive archive, string entryName, byte[] content)
    {
        var entry = archive.CreateEntry(entryName.Replace('\\', '/'), CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(content);
    }

    /// <summary>
    /// Any extension other than .stl, including none, maps to .ply: scan.STL gives .stl, while
    /// scan.obj gives .ply.
    /// </summary>
    private static string NormalizeScanExtension(string fileName)
        => Path.GetExtension(fileName).Equals(".stl", StringComparison.OrdinalIgnoreCase) ? ".stl" : ".ply";

    /// <summary>
    /// Blank parts fall back to Dentiste or Patient. Characters invalid in file names become
    /// hyphens, double spaces are replaced by single ones, and leading or trailing spaces, dots and
    /// hyphens are trimmed. For example, dentist "Dr A/B" and patient "C D" give "Dr A-B-C D.3OXZ".
    /// A random GUID names the file only if nothing survives cleaning.
    /// </summary>
    private static string BuildPackageFileName(string dentistName, string patientName)
    {
        var raw = FirstText(dentistName, "Dentiste") + "-" + FirstText(patientName, "Patient");
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(raw.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Replace("  ", " ", StringComparison.Ordinal).Trim(' ', '.', '-');
        return (string.IsNullOrWhiteSpace(cleaned) ? Guid.NewGuid().ToString() : cleaned) + ".3OXZ";
    }

    /// <summary>
    /// The first word becomes the last name and the remaining words, joined by single spaces, the
    /// first name, so "A B C" gives last A and first "B C". A single word gets first name Patient,
    /// and an empty string gives last name Unknown and first name Patient.
    /// </summary>
    private static PatientName SplitPatientName(string name)
    {
        var pieces = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return pieces.Length switch
        {
            0 => new PatientName("Unknown", "Patient"),
            1 => new PatientName(pieces[0], "Patient"),
            _ => new PatientName(pieces[0], string.Join(' ', pieces.Skip(1)))
        };
    }

    /// <summary>
    /// Maps FDI permanent teeth to Universal numbering: quadrant 1 counts down from 8 (18→1),
    /// quadrant 2 counts up from 9 (21→9, 28→16), quadrant 3 counts down from 24 (31→24, 38→17),
    /// and quadrant 4 counts up from 25 (41→25, 48→32). Non-numeric text, position 0 or 9 (e.g.
    /// "19"), and other quadrants (e.g. "51") come back unchanged.
    /// </summary>
    private static string ConvertFdiToUniversal(string tooth)
    {
        if (!int.TryParse(tooth, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fdi))
            return tooth;
        var quadrant = fdi / 10;
        var index = fdi % 10;
        if (index is < 1 or > 8)
            return tooth;
        return quadrant switch
        {
            1 => (9 - index).ToString(CultureInfo.InvariantCulture),
            2 => (8 + index).ToString(CultureInfo.InvariantCulture),
            3 => (25 - index).ToString(CultureInfo.InvariantCulture),
            4 => (24 + index).ToString(CultureInfo.InvariantCulture),
            _ => tooth
        };
    }

    /// <summary>
    /// Normalises the shade to upper case with a decimal comma, so " a3.5 " becomes A3,5 and maps
    /// to Color4. A shade outside the table uses its normalised text as both id and display name.
    /// </summary>
    private static ThreeShapeColor ResolveColor(string shade)
    {
        var normalized = string.IsNullOrWhiteSpace(shade) ? string.Empty : shade.Trim().ToUpperInvariant().Replace(".", ",", StringComparison.Ordinal);
        var id = normalized switch
        {
            "A1" => "Color1",
            "A2" => "Color2",
            "A3" => "Color3",
            "A3,5" => "Color4",
            "A4" => "Color5",
            "B1" => "Color6",
            "B2" => "Color7",
            _ => normalized
        };
        return new ThreeShapeColor(id, normalized);
    }

    /// <summary>
    /// Text without an offset is taken as local time and converted to UTC. A missing, null or
    /// unparseable value yields null, so callers can chain fallbacks with ??.
    /// </summary>
    private static DateTime? ReadDate(JsonElement element, string propertyName)
        => DateTime.TryParse(ReadString(element, propertyName), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value) ? value.ToUniversalTime() : null;

    /// <summary>
    /// Parses like ReadDate, but for a property inside a nested object; a null element yields null.
    /// </summary>
    private static DateTime? ReadNestedDate(JsonElement? element, string objectPropertyName, string propertyName)
        => element is { } value && DateTime.TryParse(ReadNestedString(value, objectPropertyName, propertyName), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed) ? parsed.ToUniversalTime() : null;

    /// <summary>
    /// Numbers come back as their raw text, so tooth 14 stored as a number reads as "14". JSON null
    /// yields null, and objects and arrays yield their raw JSON text.
    /// </summary>
    private static string? ReadString(JsonElement? element, string propertyName)
        => element is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty(propertyName, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                _ => value.GetRawText()
            }
            : null;

    /// <summary>
    /// Both the element and its nested property must be JSON objects; otherwise the result is null.
    /// </summary>
    private static string? ReadNestedString(JsonElement element, string objectPropertyName, string propertyName)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(objectPropertyName, out var nested) && nested.ValueKind == JsonValueKind.Object
            ? ReadString(nested, propertyName)
            : null;

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// there is none, never null; (null, "  ", " X ") gives X.
    /// </summary>
    private static string FirstText(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// DateTimeKind.Unspecified is treated as local by ToUniversalTime, while UTC values pass
    /// through unchanged.
    /// </summary>
    private static string FormatUtc(DateTime dateTime) => dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes &lt;, &gt;, &amp;, double quote and apostrophe as entities; null becomes an empty
    /// string.
    /// </summary>
    private static string EscapeXml(string? value) => SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;

    /// <summary>
    /// LastName holds the first word of the source name and FirstName the rest.
    /// </summary>
    private sealed record PatientName(string LastName, string FirstName);
    /// <summary>
    /// Id is the 3Shape colour key and DisplayName the normalised shade text.
    /// </summary>
    private sealed record ThreeShapeColor(string Id, string DisplayName);
    /// <summary>
    /// Index is the tooth's reading-order position, used for ModelElementIndex and the per-tooth
    /// info keys. The Source* fields are only written out and never affect the chosen type.
    /// </summary>
    private sealed record ToothMapping(int Index, string Fdi, string Universal, string TypeId, string TypeClass, string MaterialId, string MaterialDisplayName, string SourcePreparationType, string SourceReconstructionType, string SourceMaterial, string SourceMaterialName, bool IsPontic);
}
