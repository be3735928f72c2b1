using System.IO;

// The tests' own pieces folder: small OBJ text and JSON sidecars, written before the world starts.
public static class Packs
{
    public static void Write(string pieces)
    {
    }
}
