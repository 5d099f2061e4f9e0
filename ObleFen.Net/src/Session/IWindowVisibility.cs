namespace ObleFen.Net.Session;

/// <summary>Open state of a server window.</summary>
public interface IWindowVisibility
{
    bool Open { get; }
    void Show();
    void Close();
}
