namespace ValraDor.Modules;

/// <summary>A configurator pane that rebuilds its texts after a language change.</summary>
public interface ILocalizedPane
{
    void RefreshTexts();
}

/// <summary>A pane that reloads its values from the sensor's latest reading.</summary>
public interface ISensorBackedPane
{
    void RefreshFromSensor();
}
