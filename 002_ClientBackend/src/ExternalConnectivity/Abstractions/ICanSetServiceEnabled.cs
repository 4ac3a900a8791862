namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ICanSetServiceEnabled
{
  public IReadOnlyList<ICanSetEnabled> GetAllSetServiceEnabled()
  {
    var properties = this.GetType().GetProperties();
    var themap = properties.Where(p => typeof(ICanSetEnabled).IsAssignableFrom(p.PropertyType));

    return themap.Select(p => p.GetValue(this)).OfType<ICanSetEnabled>().ToList().AsReadOnly();
  }

  public void SetAllServiceEnabled(bool isEnabled)
  {
    // Get all properties implementing ICanSetEnabled and set IsServiceEnabled on them
    var properties = GetAllSetServiceEnabled();

    foreach (var themap in properties)
    {
      themap.IsServiceEnabled = isEnabled;
    }
  }


  public void SetAllEnabled(bool isEnabled)
  {
    // Get all properties implementing ICanSetEnabled and set IsEnabled on them
    var properties = GetAllSetServiceEnabled();

    foreach (var themap in properties)
    {
      themap.IsEnabled = isEnabled;
    }
  }
}
