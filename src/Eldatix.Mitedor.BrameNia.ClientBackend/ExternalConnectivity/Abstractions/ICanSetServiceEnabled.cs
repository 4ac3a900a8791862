namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ICanSetServiceEnabled
{
  public IReadOnlyList<ICanSetEnabled> GetAllSetServiceEnabled()
  {
    var properties = this.GetType().GetProperties();
    var canSetEnabledProperties = properties.Where(p => typeof(ICanSetEnabled).IsAssignableFrom(p.PropertyType));

    return canSetEnabledProperties.Select(p => p.GetValue(this)).OfType<ICanSetEnabled>().ToList().AsReadOnly();
  }

  public void SetAllServiceEnabled(bool isEnabled)
  {
    // Get all properties implementing ICanSetEnabled and set IsServiceEnabled on them
    var properties = GetAllSetServiceEnabled();

    foreach (var canSetEnabled in properties)
    {
      canSetEnabled.IsServiceEnabled = isEnabled;
    }
  }


  public void SetAllEnabled(bool isEnabled)
  {
    // Get all properties implementing ICanSetEnabled and set IsEnabled on them
    var properties = GetAllSetServiceEnabled();

    foreach (var canSetEnabled in properties)
    {
      canSetEnabled.IsEnabled = isEnabled;
    }
  }
}
