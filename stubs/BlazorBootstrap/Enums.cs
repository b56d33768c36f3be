// Stands in for Blazor.Bootstrap: its enums, with the values ElmeVio uses.
namespace BlazorBootstrap;

public enum BadgeColor { Danger }

public enum BadgeIndicatorType { RoundedPill }

public enum BadgePlacement { BottomRight }

public enum DropdownAutoCloseBehavior { Outside }

public enum DropdownDirection { Dropup }

public enum IconColor { Danger, Warning, Light, Dark }

/// <summary>
/// Bootstrap Icons names: ArrowRepeat is "bi-arrow-repeat", Folder2Open "bi-folder2-open", Wi_fi "bi-wifi".
/// The first ten keep fixed numbers, each noted with the action that SpreadsheetDashboard or
/// SpreadsheetEditor shows it for; the others follow them, so no two share a number.
/// </summary>
public enum IconName
{
    ArrowCounterclockwise = 29, // Undo
    ArrowClockwise = 30,        // Redo
    ClockHistory = 547,         // Recent spreadsheets
    FileEarmarkPlus = 900,      // New spreadsheet
    Floppy = 1036,              // Save
    Floppy2 = 1037,             // Save as
    Folder2Open = 1045,         // Open
    Image = 1196,               // Add image
    Search = 1607,              // Table search
    Upload = 1964,              // Import file

    ArrowRepeat, Bell, CheckCircle, ChevronCompactLeft, ChevronCompactRight, ChevronDoubleLeft, ChevronDoubleRight,
    ChevronDown, ChevronLeft, ChevronRight, ChevronUp, ClipboardCheck, Copy, Dash, Droplet, Ethernet,
    ExclamationCircleFill, ExclamationTriangle, ExclamationTriangleFill, Eyedropper, FileEarmarkImage,
    FileText, Folder, GearFill, HouseDoor, InfoCircle, InfoCircleFill, Lightbulb, Pencil, PencilSquare,
    Plus, PlusCircle, Printer, QuestionCircle, Table, Tag, Telephone, Usb, UsbSymbol, Wi_fi, Wifi, Wrench,
    XCircle, XLg
}

/// <summary>x1 is the largest (Bootstrap's fs-1), x6 the smallest (fs-6).</summary>
public enum IconSize { x1, x2, x3, x4, x6 }

public enum ModalSize { Large, ExtraLarge }

public enum PaginationSize { Small }

public enum Placement { End }

public enum Position { Absolute }

public enum ProgressType { Striped, StripedAndAnimated }

/// <summary>Button size; Medium is Bootstrap's default button size.</summary>
public enum Size { Medium }

public enum SpinnerColor { Light }

public enum SpinnerType { Dots }

public enum ToastType { Danger, Warning }

public enum ToastsPlacement { BottomRight }
