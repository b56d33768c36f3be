/*
 * Per-printer adjustment values kept as a plain mutable object. Each PrinterModel creates its own
 * instance, so a newly created printer starts from these defaults.
 */
namespace ElmeVio.Printer;
public class LocalPrinterSettings
{
    public string PreferredResolution { get; set; } = "300x300";
    /// <summary>
    /// Front and back laminate defaults are the same: temperature 150, patch adjust 0 and speed
    /// 8000.
    /// </summary>
    public int FrontLaminateTemperature { get; set; } = 150; 
    public int FrontLaminatePatchAdjust { get; set; } = 0; 
    public int FrontLaminateSpeed { get; set; } = 8000;
    public int BackLaminateTemperature { get; set; } = 150; 
    public int BackLaminatePatchAdjust { get; set; } = 0; 
    public int BackLaminateSpeed { get; set; } = 8000; 
    public int XAdjust { get; set; } = 0; 
    public int YAdjust { get; set; } = 0; 
    public int ColourPowerAdjust { get; set; } = 50; 
    public int ResinPowerAdjust { get; set; } = 50;
    public int OvercoatPowerAdjust { get; set; } = 50; 
    public int ErasePowerAdjust { get; set; } = 50; 
}
