/// <summary>
/// One cart entry: its code kind, the code, and its description text.
/// </summary>
internal class DrgCartItem
{
    public string Kind;
    public string Code;
    public string Description;
}
