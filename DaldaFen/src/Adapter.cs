/// <summary>
/// Record holding an adapter's name, description and list of address strings.
/// </summary>
internal record Adapter(string Name, string Description, string[] Addresses);
