/// <summary>
/// The code hides its own strings behind numeric ids and looks them up here. They are not decoded
/// here and no text stands in for them: each id comes back as itself in braces, e.g.
/// "{1653561287}".
/// </summary>
internal static class StringResources
{
	internal static string LookupString(int id)
	{
		return "{" + id + "}";
	}
}
