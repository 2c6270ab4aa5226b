// Stand-in for the maker's string-hiding helper. It decodes nothing and puts no text in place of
// the hidden strings: it returns the string it is given.
#pragma warning disable CS8981

public static class b
{
    public static string a(string value, int key)
    {
        return value;
    }
}
