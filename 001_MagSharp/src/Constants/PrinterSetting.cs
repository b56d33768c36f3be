/*
 * Defines three static classes that hold only string constants: setting keys, command names and
 * test-print pattern names, all lowercase with words joined by hyphens. Nothing here runs or holds
 * state; the classes give compile-time names to literal strings so callers need not retype them.
 * Within PrinterSetting, keys are grouped by a shared value prefix such as "id-", "dye-" or
 * "net-", matching the comment above each group. Every member is const, so its value is copied
 * into any assembly that uses it when that assembly compiles, and a changed value reaches callers
 * only once they are rebuilt.
 */
namespace MagSharp.Constants
{
    /// <summary>
    /// The key text is the value, not the member name, and in several members the two differ, for
    /// example a digit or an extra word that appears only in the value. Any code that builds or
    /// compares keys as text must follow the value shown here.
    /// </summary>
    public static class PrinterSetting
    {
        // Printer Settings
        public const string PrintPower = "print-power";
        /// <summary>
        /// Every other value in the printer group starts with "print-", but this one starts with
        /// "delta-". A match on the "print-" prefix alone would therefore skip it.
        /// </summary>
        public const string DeltaPrintPower = "delta-print-power";
        public const string PrintTransverseOffset = "print-transverse-offset";
        /// <summary>
        /// The three duty-cycle keys differ only in their final colour word: red, green or blue.
        /// </summary>
        public const string PrintDutyCycleRed = "print-duty-cycle-red";
        public const string PrintDutyCycleGreen = "print-duty-cycle-green";
        public const string PrintDutyCycleBlue = "print-duty-cycle-blue";
        public const string PrintDyeCurrent = "print-dye-current";
        /// <summary>
        /// The value writes "takeup" as one word with no hyphen, unlike TakeUp in the member name.
        /// </summary>
        public const string PrintDyeTakeUpRadius = "print-dye-takeup-radius";
        public const string PrintImageStart = "print-image-start";
        public const string PrintImageEnd = "print-image-end";

        // Identity Settings
        public const string IdModelName = "id-model-name";
        /// <summary>
        /// Identity group: every value starts with "id-". The system, printer app and engine
        /// firmware versions each get their own key, as do the serial numbers of each component.
        /// </summary>
        public const string IdVersionSystem = "id-version-system";
        public const string IdVersionPrinterApp = "id-version-printer-app";
        public const string IdVersionEngineFirmware = "id-version-engine-firmware";
        public const string IdPrinterSerial = "id-printer-serial";
        public const string IdModuleSerial = "id-module-serial";
        public const string IdMainBoardSerial = "id-main-board-serial";
        public const string IdPrintheadSerial = "id-printhead-serial";
        public const string IdPrintheadResistance = "id-printhead-resistance";
        public const string IdSdCardSerial = "id-sd-card-serial";
        public const string IdMagEncoderSerial = "id-mag-encoder-serial";
        public const string IdModelLcdText = "id-model-lcd-text";
        public const string IdLocation = "id-location";
        /// <summary>
        /// Capability keys share the "id-capability-" prefix. The mag and mag-raw keys differ only
        /// by the "-raw" suffix, so a prefix match on "id-capability-mag" finds both.
        /// </summary>
        public const string IdCapabilityMag = "id-capability-mag";
        public const string IdCapabilityMagRaw = "id-capability-mag-raw";
        public const string IdCapabilityDuplex = "id-capability-duplex";
        public const string IdCapabilityChip = "id-capability-chip";
        /// <summary>
        /// The value writes the resolution as the single token "600dpi", with no hyphen between the
        /// number and the unit.
        /// </summary>
        public const string IdCapability600Dpi = "id-capability-600dpi";
        public const string IdCapabilityWiFi = "id-capability-wifi";
        public const string IdCapabilityWebUi = "id-capability-web-ui";
        public const string IdCapabilityLaminate = "id-capability-laminate";
        public const string IdManufacturer = "id-manufacturer";
        public const string IdUsbVendor = "id-usb-vendor";
        public const string IdUsbProduct = "id-usb-product";
        public const string IdDealerCode = "id-dealer-code";
        public const string IdProjectCode = "id-project-code";
        public const string IdRegion = "id-region";
        public const string IdGrade = "id-grade";
        public const string IdActivationFlag = "id-activation-flag";
        public const string IdBoardType = "id-board-type";
        public const string IdBoardIssue = "id-board-issue";
        public const string IdPrinterUid = "id-printer-uid";
        public const string IdMagBoardIssue = "id-mag-board-issue";
        /// <summary>
        /// The value is "id-fingerprint" as one word, while the member name splits it as
        /// FingerPrint.
        /// </summary>
        public const string IdFingerPrint = "id-fingerprint";
        public const string IdMcuFlashSize = "id-mcu-flash-size";

        // Stats
        public const string StatsTotalCards = "stats-total-cards";
        /// <summary>
        /// Stats group: keys start with "stats-". Cards and panels are counted under separate keys
        /// at three scopes: total, on the printhead, and since cleaned.
        /// </summary>
        public const string StatsTotalPanels = "stats-total-panels";
        public const string StatsCardsOnPrinthead = "stats-cards-on-printhead";
        public const string StatsPanelsOnPrinthead = "stats-panels-on-printhead";
        public const string StatsCardsSinceCleaned = "stats-cards-since-cleaned";
        public const string StatsPanelsSinceCleaned = "stats-panels-since-cleaned";
        public const string StatsCleaningCyclesPerformed = "stats-cleaning-cycles-performed";
        public const string StatsLatestTimestamp = "stats-latest-timestamp";
        public const string StatsSoakTestCompleted = "stats-soak-test-completed";
        public const string StatsPendingJobs = "stats-pending-jobs";

        // Dye Settings
        public const string DyeName = "dye-name";
        /// <summary>
        /// Dye group: keys start with "dye-". The name, serial, manufacturer, dealer, project,
        /// region, grade, detected, date-of-birth and tag keys each have a lam-film counterpart
        /// with only the prefix changed, for example "dye-grade" and "lam-film-grade".
        /// </summary>
        public const string DyeSerial = "dye-serial";
        public const string DyeTotalPrints = "dye-total-prints";
        public const string DyePrintsRemaining = "dye-prints-remaining";
        public const string DyeRibbonManufacturer = "dye-ribbon-manufacturer";
        public const string DyeDealerCode = "dye-dealer-code";
        public const string DyeProjectCode = "dye-project-code";
        public const string DyeRegion = "dye-region";
        public const string DyeGrade = "dye-grade";
        public const string DyeRibbonDetected = "dye-ribbon-detected";
        public const string DyeDateOfBirth = "dye-date-of-birth";
        public const string DyeTagProgrammer = "dye-tag-programmer";
        public const string DyeTagCommand = "dye-tag-command";
        public const string DyeYmcPanelLength = "dye-ymc-panel-length";
        /// <summary>
        /// The member name has no digit, but its value is "dye-black1-panel-length", paired with
        /// "dye-black2-panel-length" on the next line.
        /// </summary>
        public const string DyeBlackPanelLength = "dye-black1-panel-length";
        public const string DyeBlack2PanelLength = "dye-black2-panel-length";
        /// <summary>
        /// The overcoat pair follows a different pattern from the black pair: the first key has no
        /// digit in either its name or its value, and only the second carries a 2.
        /// </summary>
        public const string DyeOvercoatPanelLength = "dye-overcoat-panel-length";
        public const string DyeOvercoat2PanelLength = "dye-overcoat2-panel-length";

        // Lam Film Settings
        public const string LamFilmName = "lam-film-name";
        /// <summary>
        /// Lam film group: keys start with "lam-film-". Its counts use "laminations" where the dye
        /// group uses "prints", and only this group has the tag-afi and tag-dsfid keys.
        /// </summary>
        public const string LamFilmSerial = "lam-film-serial";
        public const string LamFilmTotalLaminations = "lam-film-total-laminations";
        public const string LamFilmLaminationsRemaining = "lam-film-laminations-remaining";
        public const string LamFilmRibbonManufacturer = "lam-film-ribbon-manufacturer";
        public const string LamFilmDealerCode = "lam-film-dealer-code";
        public const string LamFilmProjectCode = "lam-film-project-code";
        public const string LamFilmRegion = "lam-film-region";
        public const string LamFilmGrade = "lam-film-grade";
        public const string LamFilmRibbonDetected = "lam-film-ribbon-detected";
        public const string LamFilmDateOfBirth = "lam-film-date-of-birth";
        public const string LamFilmTagProgrammer = "lam-film-tag-programmer";
        public const string LamFilmTagCommand = "lam-film-tag-command";
        public const string LamFilmTagAfi = "lam-film-tag-afi";
        public const string LamFilmTagDsfid = "lam-film-tag-dsfid";

        // Network Settings
        public const string NetStaticIp = "net-static-ip";
        /// <summary>
        /// Network group: keys start with "net-". A static key such as "net-static-ip" is a
        /// separate key from the plain "net-ip", and the two differ only by the word "static-".
        /// </summary>
        public const string NetStaticGateway = "net-static-gateway";
        public const string NetStaticSubnet = "net-static-subnet";
        public const string NetIp = "net-ip";
        public const string NetGateway = "net-gateway";
        public const string NetSubnet = "net-subnet";
        /// <summary>
        /// The value writes "hostname" as one word, while the member name splits it as HostName.
        /// </summary>
        public const string NetHostName = "net-hostname";
        /// <summary>
        /// The value carries "static-", as in "net-static-nameserver-1", although the member name
        /// does not. No nameserver key in this group exists without that word.
        /// </summary>
        public const string NetNameserver1 = "net-static-nameserver-1";
        public const string NetNameserver2 = "net-static-nameserver-2";
        public const string NetMac = "net-mac";
        public const string NetUseDHCP = "net-use-dhcp";
        public const string NetCredentials = "net-credentials";

        // WiFi Settings
        public const string WiFiIp = "wifi-ip";
        /// <summary>
        /// WiFi group: keys start with "wifi-" and largely mirror the network group with the prefix
        /// swapped, for example "net-use-dhcp" and "wifi-use-dhcp". The networks list, enable,
        /// network, connection status and dongle keys have no network-group counterpart.
        /// </summary>
        public const string WiFiGateway = "wifi-gateway";
        public const string WiFiMac = "wifi-mac";
        public const string WiFiSubnet = "wifi-subnet";
        /// <summary>
        /// As with the wired nameservers, the value includes "static-" although the member name
        /// does not.
        /// </summary>
        public const string WiFiNameserver1 = "wifi-static-nameserver-1";
        public const string WiFiNameserver2 = "wifi-static-nameserver-2";
        public const string WiFiNetworksList = "wifi-networks-list";
        public const string WiFiEnable = "wifi-enable";
        public const string WiFiNetwork = "wifi-network";
        public const string WiFiConnectionStatus = "wifi-connection-status";
        public const string WiFiDongleConnected = "wifi-dongle-connected";
        public const string WiFiStaticIp = "wifi-static-ip";
        public const string WiFiStaticGateway = "wifi-static-gateway";
        public const string WiFiStaticSubnet = "wifi-static-subnet";
        public const string WiFiUseDHCP = "wifi-use-dhcp";
        public const string WiFiCredentials = "wifi-credentials";

        // Cleaning Settings
        public const string CleanPanelsBetweenPrompts = "clean-panels-between-prompts";
        /// <summary>
        /// Cleaning group: keys start with "clean-". The between-prompts key exists once for panels
        /// and once for cards, matching the separate panel and card counts in the stats group.
        /// </summary>
        public const string CleanCardsBetweenPrompts = "clean-cards-between-prompts";
        public const string CleanOverdue = "clean-overdue";

        // Power Settings
        public const string PowerStandbyTimeout = "power-standby-timeout";
        /// <summary>
        /// Power group: every value starts with "power-", and it holds two timeout keys and one
        /// standby flag key.
        /// </summary>
        public const string PowerStandbyActive = "power-standby-active";
        public const string PowerOffTimeout = "power-off-timeout";

        // Sensor Settings
        public const string SensorAdcDye = "sensor-adc-dye";
        /// <summary>
        /// Sensor group: keys start with "sensor-", and the next word names the sensor kind, such
        /// as adc, opto or position. Laminator sensors insert "lam-" after the prefix, as in
        /// "sensor-lam-opto-front", so a match on "sensor-opto-" does not include them.
        /// </summary>
        public const string SensorAdcCurrent = "sensor-adc-current";
        public const string SensorOptoEncIn = "sensor-opto-enc-in";
        public const string SensorOptoEncOut = "sensor-opto-enc-out";
        public const string SensorOptoCam = "sensor-opto-cam";
        public const string SensorOptoFront = "sensor-opto-front";
        public const string SensorOptoRear = "sensor-opto-rear";
        public const string SensorOptoFlip = "sensor-opto-flip";
        public const string SensorOptoLid = "sensor-opto-lid";
        public const string SensorOptoMid = "sensor-opto-mid";
        public const string SensorOptoHopper = "sensor-opto-hopper";
        public const string SensorOptoExit = "sensor-opto-exit";
        public const string SensorPositionDye = "sensor-position-dye";
        public const string SensorPrintheadTemperature = "sensor-printhead-temperature";
        public const string SensorDyeMotorEvents = "sensor-dye-motor-events";
        public const string SensorOutputFull = "sensor-output-full";
        /// <summary>
        /// The four input card level keys differ only by their trailing number, 1 to 4.
        /// </summary>
        public const string SensorInputCardLevel1 = "sensor-input-card-level-1";
        public const string SensorInputCardLevel2 = "sensor-input-card-level-2";
        public const string SensorInputCardLevel3 = "sensor-input-card-level-3";
        public const string SensorInputCardLevel4 = "sensor-input-card-level-4";
        public const string SensorLamOptoFront = "sensor-lam-opto-front";
        public const string SensorLamOptoRear = "sensor-lam-opto-rear";
        public const string SensorLamOptoCardOutput = "sensor-lam-opto-card-output";
        public const string SensorLamOptoSlider = "sensor-lam-opto-slider";
        public const string SensorLamOptoLid = "sensor-lam-opto-lid";
        public const string SensorLamEncoderCardInput = "sensor-lam-encoder-card-input";
        public const string SensorLamEncoderFilmSupply = "sensor-lam-encoder-film-supply";
        public const string SensorLamAdcPanel = "sensor-lam-adc-panel";
        public const string SensorLamAdcAmbientTemperature = "sensor-lam-adc-ambient-temperature";
        public const string SensorLamHeatedRollerTemperature = "sensor-lam-heated-roller-temperature";

        // Operation Settings
        public const string OperationCleanFromRear = "operation-clean-from-rear";
        /// <summary>
        /// Operation group: each eject and reject key has direction, speed and distance variants.
        /// Each operation-has-sensor key names a sensor that has its own key in the sensor group,
        /// for example "sensor-output-full".
        /// </summary>
        public const string OperationEjectDirection = "operation-eject-direction";
        public const string OperationEjectSpeed = "operation-eject-speed";
        public const string OperationEjectDistance = "operation-eject-distance";
        public const string OperationHandFeed = "operation-hand-feed";
        public const string OperationRejectDirection = "operation-reject-direction";
        public const string OperationRejectSpeed = "operation-reject-speed";
        public const string OperationRejectDistance = "operation-reject-distance";
        public const string OperationWebUiEnabled = "operation-web-ui-enabled";
        public const string OperationWatermarkSlots = "operation-watermark-slots";
        public const string OperationPrintResolutions = "operation-print-resolutions";
        public const string OperationCanEjectFromRear = "operation-can-eject-from-rear";
        public const string OperationEjectFromRear = "operation-eject-from-rear";
        public const string OperationHasSensorInputCardLevel = "operation-has-sensor-input-card-level";
        public const string OperationHasSensorOutputFull = "operation-has-sensor-output-full";
        public const string OperationHasSensorOptoHopper = "operation-has-sensor-opto-hopper";
        public const string OperationHasSensorOptoExit = "operation-has-sensor-opto-exit";
        public const string OperationEncoderMode = "operation-encoder-mode";
        /// <summary>
        /// This key is listed with the operation keys, but its value starts with "sle-". Grouping
        /// keys by value prefix places it outside the operation group.
        /// </summary>
        public const string SleEncoderConnected = "sle-encoder-connected";

        // Miscellaneous
        public const string MaintenanceChallenge = "maintenance-challenge";
        /// <summary>
        /// The miscellaneous keys share no common value prefix.
        /// </summary>
        public const string SdSignature = "sd-signature";
        public const string CardPosition = "card-position";
        public const string AccessLevel = "access-level";
        public const string UiLanguage = "ui-language";
        /// <summary>
        /// This is the only key in the class whose value is a single word with no hyphen.
        /// </summary>
        public const string Error = "error";
    }

    /// <summary>
    /// These are command names, kept in their own class apart from the setting keys. Several are
    /// single words, such as "print", "read", "set" and "move".
    /// </summary>
    public static class PrnNames
    {
        public const string Print = "print";
        public const string Read = "read";
        /// <summary>
        /// Read and ReadMany are separate names whose values differ only by the "-many" suffix, as
        /// with Set and SetMany below.
        /// </summary>
        public const string ReadMany = "read-many";
        public const string Set = "set";
        public const string SetMany = "set-many";
        public const string Move = "move";
        public const string PrintheadFanTest = "printhead-fan-test";
        public const string PowerManagement = "power-management";
        public const string DyeMovement = "dye-movement";
        public const string FlipMovement = "flip-movement";
        public const string CamMovement = "cam-movement";
        public const string KeepAlive = "keep-alive";
        public const string ClearError = "clear-error";
        /// <summary>
        /// Cleaning rollers and the soak test each use separate start and stop names rather than
        /// one shared name.
        /// </summary>
        public const string StartCleanRollers = "start-clean-rollers";
        public const string StopCleanRollers = "stop-clean-rollers";
        public const string StartSoakTest = "start-soak-test";
        public const string StopSoakTest = "stop-soak-test";
        public const string TestPrint = "test-print";
        public const string WaitForPrinter = "wait-for-printer";
        public const string GetPrintPreview = "get-print-preview";
        public const string GetHoloKotePreview = "get-holokote-preview";
        public const string GetReport = "get-report";
        public const string MultiApdu = "multi-apdu";
        public const string UpdateSslCerts = "update-ssl-certs";
        public const string RemoveSslCerts = "remove-ssl-certs";
    }

    /// <summary>
    /// These are test-pattern names, kept apart from the command names. "setup", "mono-setup" and
    /// "auto-setup" are three distinct values even though they share the word setup.
    /// </summary>
    public static class TestPrintCommand
    {
        public const string Setup = "setup";
        public const string SkewTest = "skew-test";
        public const string ImageProcessing = "image-processing";
        public const string FullPanel = "full-panel";
        public const string Gradient = "gradient";
        public const string ColourSquares = "colour-squares";
        public const string WhiteBars = "white-bars";
        public const string MonoSetup = "mono-setup";
        public const string HolocodeTest = "holocode-test";
        /// <summary>
        /// The two mag tests differ only in their last word, "iso" or "jis2".
        /// </summary>
        public const string MagTestIso = "mag-test-iso";
        public const string MagTestJis2 = "mag-test-jis2";
        public const string AutoSetup = "auto-setup";
    }
}
