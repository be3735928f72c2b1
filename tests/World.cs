using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One world per test run: the plugin is loaded from a temporary folder that holds the tests' own
// pieces folder and config, and every printed line is kept.
public sealed class World : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "telnerex_" + Guid.NewGuid().ToString("N"));
    public string Pieces { get { return Path.Combine(Dir, "pieces"); } }
    private readonly Tee m_out;

    public World()
    {
        Directory.CreateDirectory(Pieces);
        Packs.Write(Pieces);
        m_out = new Tee(Console.Out);
        Console.SetOut(m_out);
        Directory.SetCurrentDirectory(Dir);
        Host.Load(Path.Combine(Dir, "TelneRex.dll"));
    }

    public int Mark() { lock (m_out.Lines) return m_out.Lines.Count; }
    public string Since(int mark) { lock (m_out.Lines) return string.Join("\n", m_out.Lines.GetRange(mark, m_out.Lines.Count - mark)); }
    public string All() { return Since(0); }
    // Runs console lines as the example does and returns what they printed.
    public string Run(params string[] lines)
    {
        int m = Mark();
        foreach (var l in lines) Host.Run(l);
        return Since(m);
    }

    // Puts the player at a point of its own, looking north (+z) at eye height.
    public void At(float x, float z)
    {
        GameWorld.Player.transform.position = new UnityEngine.Vector3(x, 0f, z);
        GameWorld.Look(new UnityEngine.Vector3(x, 1.6f, z + 10f));
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }

    private sealed class Tee : TextWriter
    {
        public readonly List<string> Lines = new List<string>();
        private readonly TextWriter m_inner; private readonly StringBuilder m_line = new StringBuilder();
        public Tee(TextWriter inner) { m_inner = inner; }
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        public override void Write(char c)
        {
            m_inner.Write(c);
            lock (Lines) { if (c == '\n') { Lines.Add(m_line.ToString().TrimEnd('\r')); m_line.Clear(); } else m_line.Append(c); }
        }
    }
}

[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<World> { }
