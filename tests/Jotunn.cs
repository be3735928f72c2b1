// Another mod's piece registry, as a loaded Jotunn would hold it: vrh_dump finds it by name.
namespace Jotunn.Managers
{
    public class Mod { public string GUID { get; } = "my.mod.id"; }
    public class CustomPiece
    {
        public Mod SourceMod { get; } = new Mod();
        public UnityEngine.GameObject PiecePrefab { get { return ZNetScene.instance.GetPrefab("piece_chair"); } }
    }
    public class PieceManager
    {
        public static PieceManager Instance { get; set; }
        private readonly System.Collections.Generic.List<CustomPiece> Pieces = new System.Collections.Generic.List<CustomPiece> { new CustomPiece() };
    }
}
