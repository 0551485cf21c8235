/// <summary>
/// Holds three settable strings (Title, Url and Description) and has no behavior of its own.
/// </summary>
public class RssSite
{
    public string Title { get; set; }
    public string Url { get; set; }
    public string Description { get; set; }
}
