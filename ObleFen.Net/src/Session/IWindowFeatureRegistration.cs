namespace ObleFen.Net.Session;

/// <summary>Builds one server-window feature for a world.</summary>
public interface IWindowFeatureRegistration
{
    IServerWindowFeature CreateFeature(WindowFeatureContext context);
}
