/*
 * Holds the event names and parameter keys for analytics, grouped by screen or feature. Each value
 * uses only letters, digits and underscores and stays under 40 characters, so CleanUpEventName
 * returns it unchanged when it is used as an action. Because these are const fields, their values
 * are compiled into any assembly that uses them, and a changed value takes effect there only after
 * that assembly is rebuilt.
 */
namespace ElmeVio.APIServices
{
      // Constants needed to be used by several different entities
      public class GoogleAnalyticsConstants
      {          // App Launch
                 // Super event name
            public const string APP_LAUNCH_SE = "App_Launch";
            // Parameters
            public const string PC_RAM = "PC_RAM";
            /// <summary>
            /// Passed as keys of TrackEvent's string dictionary, so numeric readings such as RAM or
            /// CPU have to be turned into text first.
            /// </summary>
            public const string PC_CPU = "PC_CPU";
            /// <summary>
            /// Sent as an extra parameter key; these are not truncated, unlike the event value,
            /// which is cut to 100 characters.
            /// </summary>
            public const string TIME_ZONE = "Time_Zone";

            // Printers on Launch
            public const string PRINTERS_LAUNCH_SE = "Printers_On_Launch";
            /// <summary>
            /// None of these keys matches a base parameter key such as "language" or "eventName";
            /// one that did would be dropped by TrackEvent.
            /// </summary>
            public const string PRINTERS_QTY = "Printers_Qty";
            /// <summary>
            /// A list of serial numbers sent under this key goes out at full length, since only the
            /// event value is truncated.
            /// </summary>
            public const string PRINTERS_SNS = "Printers_SNs";

            // General Actions
            public const string SN_COPIED = "SN_Copied";
            /// <summary>
            /// The clean actions keep their casing; cleanup changes only characters outside
            /// letters, digits and underscore.
            /// </summary>
            public const string CANCELED_CLEAN = "Canceled_Clean";
            public const string INITIATED_CLEAN = "Initiated_Clean";
            public const string UPDATE_METHOD = "Update_Method";
            /// <summary>
            /// Counts go as text through the string parameter dictionary, like the other numeric
            /// keys.
            /// </summary>
            public const string RECENT_DESIGNS_QTY = "Recent_Designs_Qty";

            // Error Modal
            public const string ERROR_DISMISSED = "Error_Dismissed";
            /// <summary>
            /// These error-modal actions are separate values from the printer error actions further
            /// down.
            /// </summary>
            public const string ERROR_VIEW_LOGS = "Error_View_Logs";
            public const string ERROR_RETRY = "Error_Retry";

            // Syranex Connection status
            public const string SYRANEX_DNS = "Syranex_DNS";
            /// <summary>
            /// Key name for the SSID reading, in the same style as the DNS key above.
            /// </summary>
            public const string SYRANEX_SSID = "Syranex_SSID";
            /// <summary>
            /// Unlike the names around it, this and the next value are plain capitalised literals
            /// rather than event-style names.
            /// </summary>
            public const string SYRANEX_DOMAIN = "BRC";
            public const string SYRANEX_WIRELESS_SSID = "BRADYWIRELESS";

            // Settings
            // Super event name
            public const string SETTINGS_ON_LAUNCH_SE = "Settings_On_Launch";
            // Initial Values
            public const string INITIAL_LANGUAGE = "Initial_Language";
            /// <summary>
            /// Each setting has an initial key and a set key, so a value at launch and a later
            /// change can be reported apart.
            /// </summary>
            public const string LANGUAGE_SET = "Language_Set";
            public const string INITIAL_UNITS = "Initial_Units";
            public const string UNITS_SET = "Units_Set";
            public const string INITIAL_SNAPPING = "Initial_Snapping";
            public const string SNAPPING_SET = "Snapping_Set";
            public const string INITIAL_JPG_WARNING = "Initial_JPG_Warning";
            public const string JPG_WARNING_SET = "JPG_Warning_Set";
            /// <summary>
            /// The only initial key here that uses the "Init_" prefix instead of "Initial_"; the
            /// exact string is what gets sent.
            /// </summary>
            public const string INITIAL_XTENDED_WARNING = "Init_Xtended_Warning";
            public const string XTENDED_WARNING_SET = "Xtended_Warning_Set";
            public const string INITIAL_SHOW_SIZES = "Initial_Show_Sizes";
            public const string SHOW_SIZES_SET = "Show_Sizes_Set";
            public const string INITIAL_DEFAULT_FOLDER = "Initial_Default_Folder";
            /// <summary>
            /// Long paths sent as a value under this key are cut to 100 characters if passed as the
            /// event value.
            /// </summary>
            public const string DEFAULT_FOLDER_SET = "Default_Folder_Set";
            // Actions
            public const string LOG_FILES_EXPORT = "Log_Files_Export";
            public const string LINK_FROM_SETTINGS = "Link_From_Settings";

            // Home
            // Actions
            public const string OPENED_OPEN_SRC = "Opened_Open_Src"; // Not in the doc, copied from the Card Designer
            /// <summary>
            /// Mixed case such as the lowercase "to" passes through CleanUpEventName unchanged,
            /// since cleanup doesn't alter letters.
            /// </summary>
            public const string NAVIGATED_TO_SETTINGS = "Navigated_to_Settings";
            /// <summary>
            /// Shares its purpose with the card-designer recent-file value below, but the two
            /// strings differ, so they are counted as separate events.
            /// </summary>
            public const string HOME_OPENED_FILE = "Home_Opened_File"; // Related to CARDDESIGNER_RECENT_FILE that comes from the Card Designer
            public const string HOME_PRINT_FILE = "Home_Print_File"; // Related to CARDDESIGNER_PRINT_FILE that comes from the Card Desgginer
            public const string HOME_RENAME_FILE = "Home_Rename_File";
            public const string HOME_REMOVE_RECENT = "Home_Remove_Recent";

            // Communication Setup - No Printers
            // Actions
            public const string USB_CONNECTION_HELP = "USB_Connection_Help";
            public const string ETHERNET_CONNECTION_HELP = "Ethernet_Connection_Help";
            public const string WIFI_CONNECTION_HELP = "WiFi_Connection_Help";
            /// <summary>
            /// The value reads "Rescanning" although the constant says RESCAN; the value is what
            /// the collector receives.
            /// </summary>
            public const string USB_RESCAN = "USB_Rescanning";
            public const string USB_RAISE_TICKET = "USB_Raise_Ticket";
            public const string ETHERNET_RAISE_TICKET = "Ethernet_Raise_Ticket";
            public const string WIFI_RAISE_TICKET = "WiFi_Raise_Ticket";
            public const string WHERE_IS_SN = "Where_Is_SN";
            /// <summary>
            /// The constant name and its value put the words in a different order.
            /// </summary>
            public const string IP_ADDRESS_ENTER = "Enter_IP_Address";
            // Updates
            public const string SN_PROMPT = "SN_Prompt";
            public const string FW_UPDATE = "FW_Update_Detected";
            /// <summary>
            /// Names the click on the firmware link, separate from the detection event above.
            /// </summary>
            public const string FW_UPDATE_LINK = "FW_Update_Link_Click";

            // Communication Setup - Printer Setup
            // Actions
            public const string SETUP_CONNECTION_TIME = "Setup_Connection_Time";
            /// <summary>
            /// Reported when setup ends without a printer, separate from the timing key above.
            /// </summary>
            public const string SETUP_CONNECT_NOPRINTER = "Setup_Connect_NoPrinter";

            // Conncetion Complete
            // Action
            public const string PRINTER_SETUP_COMPLETE = "Printer_Setup_Complete";
            /// <summary>
            /// Counterpart of the add-printer action on the printers screen below; the two values
            /// keep the entry point apart.
            /// </summary>
            public const string ADD_PRINTER_HOME_SCREEN = "Add_Printer_Home_Screen";

            // Printers
            // Actions
            public const string ADD_PRINTER_PRINTERS_SCREEN = "Add_Printer_Printers_Screen";
            public const string ADD_PRINTER_USB = "Add_Printer_USB";
            public const string ADD_PRINTER_ETHERNET = "Add_Printer_Ethernet";
            public const string ADD_PRINTER_WIFI = "Add_Printer_WiFi";
            /// <summary>
            /// At 20 characters this stays within both the 40-character name cap and the
            /// 100-character parameter cap.
            /// </summary>
            public const string PRINTERS_GET_SUPPORT = "Printers_Get_Support";
            public const string PRINTERS_PRINT_CARD = "Printers_Print_Card";
            public const string PRINTERS_CLEAN_PRINTER = "Printers_Clean_Printer";
            public const string PRINTERS_DELETE = "Printers_Delete";

            // Managa Printer 
            // Actions
            public const string MGPTR_RENAME = "ManagePrinter_Rename";
            /// <summary>
            /// Every manage-printer value starts with "ManagePrinter_", while the constant names
            /// use the shorter MGPTR prefix.
            /// </summary>
            public const string MGPTR_DIAG_CARD = "ManagePrinter_Diag_Card";
            public const string MGPTR_COLOR_CARD = "ManagePrinter_Color_Card";
            public const string MGPTR_CLEAN = "ManagePrinter_Clean";
            public const string MGPTR_OPEN_DRIVER = "ManagePrinter_Open_Driver";
            public const string MGPTR_GET_HELP = "ManagePrinter_Get_Help";
            public const string MGPTR_UI_LANG = "ManagePrinter_UI_Lang";
            public const string MGPTR_STANDBY = "ManagePrinter_Standby";
            public const string MGPTR_SHUTDOWN = "ManagePrinter_Shutdown";
            public const string MGPTR_HAND_FEED = "ManagePrinter_Hand_Feed";
            public const string MGPTR_DHCP = "ManagePrinter_DHCP";
            /// <summary>
            /// At 29 characters, the longest of the manage-printer names, still under the
            /// 40-character cap.
            /// </summary>
            public const string MGPTR_NETWORK = "ManagePrinter_NetworkSettings";
            public const string MGPTR_VIEWMORE = "ManagePrinter_View_More";

            // Support Hub - The Support Start Page
            // Actions
            public const string SUPP_NEW_SUPPORT_CASE = "Support_New_Support_Case_Link";
            public const string SUPP_CONTACT_US = "Support_Contact_Us_Link";
            /// <summary>
            /// The support-page values end in "_Link", like the troubleshoot-guide values below.
            /// </summary>
            public const string SUPP_KNOWLEDGE_BASE = "Support_Knowledge_Base_Link";

            // Troubleshoot Guide
            public const string TROUBLESHOOT_GUIDE = "Troubleshoot_Guide";

            // Troubleshoot Guide - Customer support about the printer
            public const string SP_NEW_SUPPORT_CASE = "SupportPrinter_New_Support_Case_Link";
            public const string SP_CONTACT_US = "SupportPrinter_Contact_Us_Link";
            /// <summary>
            /// At 34 characters, among the longest values here, and still under the 40-character
            /// cap.
            /// </summary>
            public const string SP_KNOWLEDGE_BASE = "SupportPrinter_Knowledge_Base_Link";

            // Action
            public const string SP_CLEAN_PRINTER = "SupportPrinter_Clean_Printer";

            // Troubleshoot Wizard
            // Super Event Names
            public const string TW_START_SE = "Wizard_Start";

            // Parameters
            public const string TW_INITIAL_CHOICE = "Wizard_Initial_Choice";
            /// <summary>
            /// The wizard parameter keys drop the underscore before the last word, as in
            /// "PrinterSN".
            /// </summary>
            public const string TW_PRINTER_SN = "Wizard_PrinterSN";
            public const string TW_PRINTER_STATE = "Wizard_PrinterState";
            public const string TW_PRINTER_EC = "Wizard_PrinterEC";

            // Super Event Names
            public const string TW_RESULT_CLICKED_SE = "Wizard_Result_Clicked";

            // Parameters
            public const string TW_TOP_CHOICE = "Wizard_Top_Choice_Clicked";
            /// <summary>
            /// Used as a parameter key; TrackEvent sends it unchanged as long as it doesn't clash
            /// with a base key.
            /// </summary>
            public const string TW_SEARCH_RESULT_CLICKED = "Wizard_Search_Result_Clicked";
            public const string TW_RESULT_CLICKED_ID = "Wizard_Result_Clicked_ID";

            // Super Event Names
            public const string TW_SEARCH_SE = "Wizard_Search";

            // Parameters
            public const string TW_SEARCH_EXECUTED = "Wizard_Search_Executed";
            /// <summary>
            /// The yield of a search goes as text, like every other parameter value.
            /// </summary>
            public const string TW_SEARCH_YIELD = "Wizard_Search_Yield";

            // Actions
            public const string RESTART_WIZARD = "Restart_Wizard";

            // Currenlty not in use
            public const string TW_NEW_SUPPORT_CASE = "Wizard_New_Support_Case";
            /// <summary>
            /// Kept alongside the other wizard values.
            /// </summary>
            public const string TW_CONTACT_US = "Wizard_Contact_Us";

            // Error Modal
            // Action
            public const string PRINTER_ERROR = "Printer_Error";
            public const string PRINTER_ERROR_RESOLVED = "Printer_Error_Resolved";
            /// <summary>
            /// Dismisses every error at once, separate from the single-error actions above.
            /// </summary>
            public const string DISMISS_ALL = "Dismiss_All";

            // Open Card Design
            public const string CARDDESIGNER_RECENT_FILE = "CardDesigner_Recent_File";
            public const string CARDDESIGNER_OPEN_BROWSE_FILE = "CardDesigner_Browse_File";
            public const string DESIGN_EDITOR_OPENED_FILE = "Design_Editor_Opened_File";
            /// <summary>
            /// Kept apart from the recent-file and browse actions above.
            /// </summary>
            public const string OPENED_EXTERNAL_FILE = "Opened_External_File";

            // Save Card Design
            public const string SAVE_EVENT_SE = "Save_Event"; // Super Event name
            /// <summary>
            /// Shares its purpose with the home-screen print value, but the strings differ, so the
            /// collector counts them separately.
            /// </summary>
            public const string CARDDESIGNER_PRINT_FILE = "CardDesigner_Print_File";
            public const string CARDDESIGNER_RENAME_FILE = "CardDesigner_Rename_File";
            public const string CARDDESIGNER_REMOVE_RECENT = "CardDesigner_Remove_Recent";

            // New Card
            public const string NEW_DESIGN_SETUP_SE = "New_Design_Setup"; // Super Event Name
            /// <summary>
            /// Names in this group ride along with the New_Design_Setup super event when that name
            /// is passed to StartSuperEvent.
            /// </summary>
            public const string NEW_DESIGN_CARD = "New_Design_Card";
            public const string NEW_DESIGN_FEATURES = "New_Design_Features";
            public const string SAMPLE_CARD_DESIGN = "Sample_Card_Design";
            public const string SUGGESTED_DYE_FILMS = "Suggested_Dye_Films";
            /// <summary>
            /// Dimension changes are reported under their own key rather than through the card key
            /// above.
            /// </summary>
            public const string CARD_DIMENSION_CHANGE = "Card_Dimension_Change";

            // Print
            public const string PRINT_EVENT_SE = "Print_Event"; // Super Event Name
            /// <summary>
            /// When the print super event is running, each of these events also carries
            /// superEventName and superEventInstance.
            /// </summary>
            public const string PRINT_OPTIONS = "Print_Options";
            public const string PRINT_HOLOKOTE = "Print_Holokote";
            public const string PRINT_ADJUSTMENTS = "Print_Adjustments";
            public const string PRINT_BATCH_PRINTING_QTY = "Print_Batch_Printing_Qty";
            /// <summary>
            /// Printing to a file is reported apart from batch quantity and the other print
            /// options.
            /// </summary>
            public const string PRINT_TO_FILE = "Print_To_File";

            //Spreadsheet
            // Actions - In this case, the Open Source, which is duplicated as is specified in the google analytics core document.
            // Therefore, the ""  paremter is not requored
            public const string SPREADSHEET_OPENED = "Spreadsheet_Opened";
            public const string SPREADSHEET_CLOSED = "Spreadsheet_Closed";
            public const string SPREADSHEET_CREATED = "Spreadsheet_Created";
            public const string SPREADSHEET_IMPORTED = "Spreadsheet_Imported";
            public const string SPREADSHEET_SAVED = "Spreadsheet_Saved";
            public const string SPREADSHEET_ADD_DATA_TO_CARD = "Spreadsheet_Add_Data_To_Card";
            public const string SPREADSHEET_LINKING_MODAL_OPENED = "Spreadsheet_Linking_Modal_Opened";
            public const string SPREADSHEET_SELECTION_DROPDOWN_MENU = "Spreadsheet_Selection_Dropdown_Menu";
            /// <summary>
            /// Row and column counts go as text through the string parameter dictionary.
            /// </summary>
            public const string SPREADSHEET_ROW_COUNT = "Spreadsheet_Row_Count";
            public const string SPREADSHEET_COLUMN_COUNT = "Spreadsheet_Column_Count";
            /// <summary>
            /// Each of these values starts with "Spreadsheet_", keeping the group together in
            /// reports.
            /// </summary>
            public const string SPREADSHEET_COLUMN_TYPE = "Spreadsheet_Column_Type";

            // Encoding Station
            // Actions
            public const string ENCODING_MODAL_OPENED = "Encoding_Modal_Opened";
            /// <summary>
            /// Opening and closing the encoding modal are two separate events rather than one with
            /// a state value.
            /// </summary>
            public const string ENCODING_MODAL_CLOSED = "Encoding_Modal_Closed";
            public const string ENCODING_TRACK_ENCODED = "Encoding_Track_Encoded";
            public const string ENCODING_DATA_MANUAL = "Encoding_Data_Manual";
            public const string ENCODING_DATA_SEPARATOR_CHAR = "Encoding_Data_Separator_Char";
            /// <summary>
            /// Linked and manual data entry are told apart by separate values rather than by one
            /// key with a parameter.
            /// </summary>
            public const string ENCODING_DATA_LINKED = "Encoding_Data_Linked";
      }
}
