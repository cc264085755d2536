namespace TMAnalyzer.Importers.Hcp1.Config;

/// <summary>
/// Binding of a .meas device name to its MDF occurrence path and the
/// signal prelude used on that device.
/// </summary>
public readonly record struct DeviceBinding(string MeasDevice, string MdfDevice, string Prelude);
