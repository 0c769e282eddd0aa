/*
 * Runs the plug-in layer against a live viewer and checks what it reports and what it writes back.
 * Each test's constructor starts the viewer, opens sample.pdb and calls WorkspaceInit so that the
 * managed wrappers mirror the native PDB list. Reads go through the IPDB, IChain, IResidue and
 * IAtom wrappers. Writes and selections are checked on the native CAtom, residue and PDB records,
 * or on the renderer's counters. WorkspaceInit has to run again after any extra OpenPDB before the
 * new file shows up in PDBs.
 */
using Microsoft.DirectX;
using ProteinInsightInterface;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using DisplayStyle = ProteinInsightInterface.IProteinInsight.IDisplayStyle;

// The viewer stand-in is one running app: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test opens sample.pdb in a new viewer and hands it to the plug-in layer, as a host does.
/// </summary>
public unsafe class ProteinInsightTests : IDisposable
{
    /// <summary>
    /// The sample file is copied beside the test binaries, so Workspace compares Pdb.Filename with
    /// this full path.
    /// </summary>
    private static readonly string s_sample = Path.Combine(AppContext.BaseDirectory, "sample.pdb");
    private readonly CProteinVistaApp* m_pApp;
    /// <summary>
    /// The plug-in layer under test. Dispose releases it, but nothing here stops the viewer.
    /// </summary>
    private readonly CDotNetProteinInsight m_proteinInsight = new CDotNetProteinInsight();

    public ProteinInsightTests()
    {
        m_pApp = CProteinVistaApp.Start();
        m_pApp->OpenPDB(s_sample);
        m_proteinInsight.WorkspaceInit();
    }

    public void Dispose()
    {
        m_proteinInsight.Dispose();
    }

    /// <summary>
    /// The first PDB opened, and the first chain of its first model. Both are looked up again on
    /// every use, so they follow whatever the wrappers hold after WorkspaceInit.
    /// </summary>
    private IPDB Pdb => m_proteinInsight.PDBs[0];
    private IChain ChainA => Pdb.Models[0].Chains[0];
    private CProteinVistaRenderer* Renderer => m_pApp->GetProteinVistaRenderer();

    /// <summary>
    /// Counts selected atoms straight from the native arrays of every open PDB, by adding each
    /// atom's m_bSelect. This bypasses the wrappers, so a selection made through them is checked
    /// independently.
    /// </summary>
    private int SelectedAtoms()
    {
        int selected = 0;
        for (int i = 0; i < m_pApp->m_arrayPDB.Count; i++)
            for (int j = 0; j < m_pApp->m_arrayPDB[i]->m_arrayAtom.Count; j++)
                selected += m_pApp->m_arrayPDB[i]->m_arrayAtom[j]->m_bSelect;
        return selected;
    }

    [Fact]
    public void Workspace()
    {
        Assert.Equal("9XYZ", Pdb.ID);
        Assert.Equal(s_sample, Pdb.Filename);
        // The sample holds two models. Chain A appears in both, and chain B only in the first,
        // giving the flat chain list A, B, A.
        Assert.Equal(2, Pdb.Models.Count);
        Assert.Equal(new[] { "A", "B", "A" }, Pdb.Chains.Select(c => c.ID));
        // WorkspaceDestroy and Dispose each leave PDBs null, not empty. A fresh WorkspaceInit
        // rebuilds it from the one PDB still open in the viewer.
        m_proteinInsight.WorkspaceDestroy();
        Assert.Null(m_proteinInsight.PDBs);
        m_proteinInsight.WorkspaceInit();
        Assert.Single(m_proteinInsight.PDBs);
        m_proteinInsight.Dispose();
        Assert.Null(m_proteinInsight.PDBs);
    }

    [Fact]
    public void StructureQueries()
    {
        Assert.Equal(new[] { 1, 2 }, Pdb.Models.Select(m => m.Num));
        // GetModel looks up a model by its Num, not its list index: index 1 holds model 2, and an
        // unknown number gives null.
        Assert.Same(Pdb.Models[1], Pdb.GetModel(2));
        Assert.Null(Pdb.GetModel(3));
        Assert.Equal(2, Pdb.GetChains("A").Count);
        Assert.Null(Pdb.Models[0].GetChain("Z"));

        IChain chain = ChainA;
        Assert.Equal(("A", "9XYZ", "MGK", false), (chain.ID, chain.PDBID, chain.Sequence, chain.IsDNA));
        Assert.Same(Pdb.Models[0], chain.ParentModel);
        Assert.Equal(14, chain.Atoms.Count);
        Assert.Equal(3, chain.GetAtoms("CA").Count);
        Assert.Single(chain.GetResidues("GLY"));
        Assert.Equal(new[] { "MET", "GLY" }, chain.GetSSResidues(IResidue.ISSType.Helix).Select(r => r.Name));
        Assert.Equal(new[] { "LYS" }, chain.GetSSResidues(IResidue.ISSType.Sheet).Select(r => r.Name));
        // The water's ParentResidue is null but its ParentChain is set, so HET atoms belong to a
        // chain without belonging to a residue.
        IAtom water = Assert.Single(chain.HETAtoms);
        Assert.Equal(("HOH", "O"), (water.ResidueName, water.Name));
        Assert.Null(water.ParentResidue);
        Assert.Same(chain, water.ParentChain);

        IResidue met = chain.Residues[0], gly = chain.Residues[1];
        Assert.Equal(("MET", "M", 5), (met.Name, met.NameOneChar, met.Atoms.Count));
        Assert.Equal(new[] { "N", "CA", "CB", "C", "O" }, new[] { met.AtomN, met.AtomCa, met.AtomCb, met.AtomC, met.AtomO }.Select(a => a.Name));
        // Glycine has no CB, so AtomCb is null rather than throwing.
        Assert.Null(gly.AtomCb);
        Assert.True(met.ExistMainChain);
        Assert.Same(chain, met.ParentChain);
        Assert.Same(Pdb, met.ParentPDB);

        IAtom cb = met.AtomCb;
        Assert.Equal((5, "MET", IAtom.IType.C, 1.9f), (cb.Num, cb.ResidueName, cb.Type, cb.Hydropathy));
        Assert.True(cb.SideChain);
        Assert.False(met.AtomCa.SideChain);
        Assert.Equal((2f, -0.8f, 1.2f), (cb.Position.X, cb.Position.Y, cb.Position.Z));
        Assert.Same(met, cb.ParentResidue);
        Assert.Same(Pdb, cb.ParentPDB);

        IChain dna = Pdb.Models[0].GetChain("B");
        Assert.True(dna.IsDNA);
        // The DNA chain's residues have no protein main chain and read as Coil.
        Assert.Equal(IResidue.ISSType.Coil, dna.Residues[0].SSType);
        Assert.False(dna.Residues[0].ExistMainChain);
        Assert.Equal(IAtom.IType.P, dna.Atoms[0].Type);
    }

    [Fact]
    public void AtomEditing()
    {
        CDotNetAtom atom = (CDotNetAtom)ChainA.Atoms[0];
        atom.Occupancy = 0.5f;
        atom.Temperature = 42f;
        atom.Hydropathy = -1f;
        atom.Position = new Vector3(1, 2, 3);
        CAtom* native = atom.GetUnManagedAtom();
        // Each setter on the wrapper writes straight into the native CAtom.
        Assert.Equal((0.5f, 42f, -1f), (native->m_fOccupancy, native->m_fTemperature, native->m_fHydropathy));
        Assert.Equal((1f, 2f, 3f), (native->m_vPosition.x, native->m_vPosition.y, native->m_vPosition.z));
    }

    [Fact]
    public void Selection()
    {
        IResidue met = ChainA.Residues[0];
        m_proteinInsight.SetSelect(true, true);
        // Every atom in both models is selected here, 33 in all. The renderer's statistics line
        // reflects the same count.
        Assert.Equal(33, SelectedAtoms());
        Assert.Equal("33 of 33 atoms selected", new string(Renderer->m_d3dApplication.m_strStatistics.GetString()));
        Pdb.SetSelect(false, true);
        Assert.Equal(0, SelectedAtoms());
        Pdb.Models[1].SetSelect(true, true);
        // Model 2 alone holds 14 atoms, so model 1 holds 33 − 14 = 19.
        Assert.Equal(14, SelectedAtoms());
        Pdb.Models[0].GetChain("B").SetSelect(true, true);
        ChainA.SetSelect(true, true);
        // Model 2, plus chains B and A of model 1, add back up to all 33 atoms.
        Assert.Equal(33, SelectedAtoms());
        m_proteinInsight.SetSelect(false, true);
        met.SetSelect(true, true);
        met.AtomCa.SetSelect(false, true);
        // MET has 5 atoms; clearing CA leaves 4 selected. The native residue still reports itself
        // selected.
        Assert.Equal(4, SelectedAtoms());
        Assert.Equal(1, ((CDotNetResidue)met).GetUnManagedResidue()->m_bSelect);
    }

    [Fact]
    public void SelectionUpdatesTheRendererOnce()
    {
        // Each SetSelect whose second argument is true raises the renderer's residue-select
        // counter once, even when it cascades down the tree. The two calls below add exactly 2,
        // and a call with false adds nothing.
        int updates = Renderer->m_nResidueSelectUpdates;
        Pdb.SetSelect(true, true);
        m_proteinInsight.SetSelect(false, true);
        Assert.Equal(updates + 2, Renderer->m_nResidueSelectUpdates);
        ChainA.SetSelect(true, false);
        // An outer call that holds its flag down keeps an inner update from reaching the renderer.
        ((CDotNetChain)ChainA).m_bNeedUpdateSelect = false;
        ChainA.Residues[0].SetSelect(true, true);
        Assert.Equal(updates + 2, Renderer->m_nResidueSelectUpdates);
    }

    [Fact]
    public void ViewPorts()
    {
        IChain chain = ChainA;
        IResidue met = chain.Residues[0];
        // Each entry pairs a view-port factory with the atom count expected from it. The chain
        // gives 15, one more than chain.Atoms.Count, in line with its single HET atom. Two
        // residues give 5 + 4 = 9. Chain A in both models gives 29, and model 1 gives 19.
        var adds = new (Func<IVP> add, int atoms)[]
        {
            (() => m_proteinInsight.AddVP(met.AtomCa, DisplayStyle.SpaceFill), 1),
            (() => m_proteinInsight.AddVP(new List<IAtom> { met.AtomN, met.AtomC }, DisplayStyle.Stick), 2),
            (() => m_proteinInsight.AddVP(met, DisplayStyle.Wireframe), 5),
            (() => m_proteinInsight.AddVP(chain.Residues.Take(2).ToList(), DisplayStyle.BallnStick), 9),
            (() => m_proteinInsight.AddVP(chain, DisplayStyle.Ribbon), 15),
            (() => m_proteinInsight.AddVP(Pdb.GetChains("A"), DisplayStyle.Surface), 29),
            (() => m_proteinInsight.AddVP(Pdb.Models[0], DisplayStyle.Ribbon), 19),
            (() => m_proteinInsight.AddVP(Pdb.Models.ToList(), DisplayStyle.Ribbon), 33),
            (() => m_proteinInsight.AddVP(Pdb, DisplayStyle.Stick), 33),
            (() => m_proteinInsight.AddVP(m_proteinInsight.PDBs, DisplayStyle.Wireframe), 33),
        };
        for (int i = 0; i < adds.Length; i++)
        {
            IVP vp = adds[i].add();
            Assert.Equal(adds[i].atoms, vp.Atoms.Count);
            // VPs keeps view ports in the order they were added.
            Assert.Same(vp, m_proteinInsight.VPs[i]);
        }
        IVP first = m_proteinInsight.VPs[0];
        // A new view port is shown and unselected by default. It carries two clippings and a
        // non-null property object for every display style.
        Assert.Equal((DisplayStyle.SpaceFill, true, false), (first.DisplayStyle, first.Show, first.Select));
        Assert.Same(met.AtomCa, first.Atoms[0]);
        Assert.Equal(2, first.Property.Clippings.Length);
        Assert.All(new object[] { first.Property.AnnotationVP, first.Property.AnnotationAtom, first.Property.AnnotationResidue,
            first.PropertyWireframe, first.PropertyStick, first.PropertySpaceFill, first.PropertyBallnStick, first.PropertySurface,
            first.PropertyRibbon.Helix, first.PropertyRibbon.Sheet, first.PropertyRibbon.Coil }, Assert.NotNull);
    }

    [Fact]
    public void Camera()
    {
        IPropertyScene scene = m_proteinInsight.Property;
        IAtom cb = ChainA.Residues[0].AtomCb;
        // The camera stands three radii in front of the centre of the PDB's bounding box.
        float radius = MathF.Sqrt(8.2f * 8.2f + 14 * 14 + 3 * 3) / 2;
        Pdb.MoveCenter();
        Assert.Equal((4.1f, 5f, 1.5f - 3 * radius), (scene.CameraPosition.X, scene.CameraPosition.Y, scene.CameraPosition.Z), new Tolerance());
        IVP vp = m_proteinInsight.AddVP(cb, DisplayStyle.Stick);
        vp.MoveCenter();
        // A view port on one atom puts the camera at that atom with Z exactly 3 less, as if its
        // radius were 1.
        Assert.Equal((2f, -0.8f, 1.2f - 3), (scene.CameraPosition.X, scene.CameraPosition.Y, scene.CameraPosition.Z), new Tolerance());
        Pdb.MoveCenter();
        Assert.Equal(4.1f, scene.CameraPosition.X, 3);
        scene.CameraAnimation(cb, 1);
        Assert.Equal(-0.8f, scene.CameraPosition.Y, 3);
        scene.CameraAnimation(ChainA.Residues[1], 1);
        // Animating to the second residue moves the camera centre to X 4.65. The no-argument call
        // below brings it back to the PDB centre at 4.1.
        Assert.Equal(4.65f, scene.CameraPosition.X, 3);
        scene.CameraAnimation();
        Assert.Equal(4.1f, scene.CameraPosition.X, 3);
        scene.CameraAnimation(vp, 1);
        Assert.Equal(2f, scene.CameraPosition.X, 3);
        vp.ViewAll(1);
        Assert.Equal(-0.8f, scene.CameraPosition.Y, 3);
    }

    /// <summary>
    /// Compares float triples component by component within 1e-3. GetHashCode returns 0 for every
    /// triple, so equal hashes never cut the Equals check short.
    /// </summary>
    private class Tolerance : IEqualityComparer<(float, float, float)>
    {
        public bool Equals((float, float, float) a, (float, float, float) b) =>
            Math.Abs(a.Item1 - b.Item1) < 1e-3 && Math.Abs(a.Item2 - b.Item2) < 1e-3 && Math.Abs(a.Item3 - b.Item3) < 1e-3;
        public int GetHashCode((float, float, float) v) => 0;
    }

    [Fact]
    public void ShowBioUnit()
    {
        // Opening the sample a second time gives two PDBs. ShowBioUnit sets the flag only on the
        // PDB it is called on.
        m_pApp->OpenPDB(s_sample);
        m_proteinInsight.WorkspaceInit();
        Pdb.ShowBioUnit();
        Assert.Equal(1, ((CDotNetPDB)Pdb).GetPDB()->m_bShowBioUnit);
        Assert.Equal(0, ((CDotNetPDB)m_proteinInsight.PDBs[1]).GetPDB()->m_bShowBioUnit);
    }

    [Fact]
    public void ClosePDB()
    {
        m_pApp->OpenPDB(s_sample);
        m_proteinInsight.WorkspaceInit();
        IPDB first = Pdb, second = m_proteinInsight.PDBs[1];
        m_proteinInsight.AddVP(first, DisplayStyle.Stick);
        m_proteinInsight.AddVP(second, DisplayStyle.Stick);
        // Closing one PDB removes it from both the managed list and the native array, and drops
        // its view port while keeping the other PDB's.
        Assert.True(m_proteinInsight.ClosePDB(second));
        Assert.Same(first, Assert.Single(m_proteinInsight.PDBs));
        Assert.Equal(1, m_pApp->m_arrayPDB.Count);
        Assert.Same(first, Assert.Single(m_proteinInsight.VPs).Atoms[0].ParentPDB);
    }

    [Fact]
    public void ClosePDBWithoutViewKeepsIt()
    {
        // With no active view, ClosePDB still returns true but the PDB stays open.
        m_pApp->m_pActiveView = null;
        Assert.True(m_proteinInsight.ClosePDB(Pdb));
        Assert.Single(m_proteinInsight.PDBs);
    }

    [Fact]
    public void CloseAndSaveWorkspace()
    {
        // The path argument has no effect on where the file goes. The workspace is written to
        // Workspace.txt in WorkspaceDir, one open PDB file path per line.
        Assert.True(m_proteinInsight.SaveWorkspace("ignored"));
        Assert.Equal(new[] { s_sample }, File.ReadAllLines(Path.Combine(m_proteinInsight.WorkspaceDir, "Workspace.txt")));
        Assert.True(m_proteinInsight.CloseWorkspace());
        // Closing the workspace clears the active view, so re-initialising finds no PDBs.
        Assert.True(m_pApp->GetActiveView() == null);
        m_proteinInsight.WorkspaceInit();
        Assert.Empty(m_proteinInsight.PDBs);
    }

    [Fact]
    public void CloseWorkspaceWithoutViewKeepsIt()
    {
        // With no active view, CloseWorkspace returns true and leaves the native PDB open.
        m_pApp->m_pActiveView = null;
        Assert.True(m_proteinInsight.CloseWorkspace());
        Assert.Equal(1, m_pApp->m_arrayPDB.Count);
    }

    [Fact]
    public void Folders()
    {
        string dir = AppContext.BaseDirectory;
        Assert.Equal(dir, m_proteinInsight.ProteinInsightDir);
        // Every folder sits directly under the binaries' directory, and no plug-in path is set.
        Assert.Equal(new[] { "PlugIn", "PDB", "Workspace", "Movie" }.Select(d => Path.Combine(dir, d)),
            new[] { m_proteinInsight.PlugInDir, m_proteinInsight.PDBDir, m_proteinInsight.WorkspaceDir, m_proteinInsight.MovieDir });
        Assert.Null(m_proteinInsight.PlugInPath);
    }

    [Fact]
    public void Idle()
    {
        // Idle's own clock: Environment.TickCount is coarser than a Stopwatch on Linux.
        long start = Environment.TickCount64;
        m_proteinInsight.Idle(50);
        Assert.True(Environment.TickCount64 - start >= 50);
    }

    [Fact]
    public void SceneSettings()
    {
        IPropertyScene scene = m_proteinInsight.Property;
        // The scene reads its background file name from the renderer's style, so setting it
        // natively shows up here. After CloseWorkspace it reads null.
        Renderer->m_sRenderStyle->m_szBackground = CString.From("stars.bmp");
        Assert.Equal("stars.bmp", scene.BackgroundTextureFilename);
        Assert.NotNull(scene.Clipping);
        Assert.Equal(2, scene.Lights.Length);
        m_proteinInsight.CloseWorkspace();
        Assert.Null(scene.BackgroundTextureFilename);
    }

    [Fact]
    public void Movie()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, movie = Path.Combine(dir, "movie.wmv");
        // A caption is written as one PNG, sized to the movie's width and height, into the movie's
        // own folder. Starting a new movie deletes it.
        m_proteinInsight.Movie.BeginMovie(movie, 64, 48, 10);
        m_proteinInsight.Movie.Caption("Hello", 5, IMovie.ICaptionPosition.Bottom, "DejaVu Sans", 12);
        string png = Assert.Single(Directory.GetFiles(dir, "*.png"));
        using (SKBitmap bitmap = SKBitmap.Decode(png))
            Assert.Equal((64, 48), (bitmap.Width, bitmap.Height));
        m_proteinInsight.Movie.BeginMovie(movie, 64, 48, 10);
        Assert.False(File.Exists(png));
    }

    [Fact]
    public void GetDirect3DDevice9()
    {
        // The device is available only while a workspace is open.
        Assert.NotNull(m_proteinInsight.GetDirect3DDevice9());
        m_proteinInsight.CloseWorkspace();
        Assert.Null(m_proteinInsight.GetDirect3DDevice9());
    }
}
