// Stand-in for the game (assembly_valheim): the stable string hash used for item and prefab hashes.
public static class StringExtensionMethods
{
    // A fixed deterministic hash (32-bit FNV-1a over the UTF-16 code units); the same in every run.
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint h = 2166136261u;
            for (int i = 0; i < str.Length; i++)
            {
                h ^= str[i];
                h *= 16777619u;
            }
            return (int)h;
        }
    }
}
