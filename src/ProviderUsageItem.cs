/// <summary>
/// Plain data record holding a name, id, token count and availability flag.
/// </summary>
internal class ProviderUsageItem
{
    public string name;
    public string id;
    public long tokens;
    public bool available;
}
