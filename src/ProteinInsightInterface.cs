using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Collections.Generic;

// The plug-in interfaces: what a plug-in sees of the viewer's workspace.
namespace ProteinInsightInterface
{
    /// <summary>
    /// A host hands PDBs and VPs out as lists; after WorkspaceDestroy PDBs is null until
    /// WorkspaceInit builds it again from the PDBs open at that time.
    /// </summary>
    public interface IProteinInsight
    {
        enum IDisplayStyle { Wireframe, Stick, SpaceFill, BallnStick, Ribbon, Surface }

        void WorkspaceInit();
        void WorkspaceDestroy();
        List<IPDB> PDBs { get; }
        List<IVP> VPs { get; }
        bool ClosePDB(IPDB pdb);
        bool CloseWorkspace();
        bool SaveWorkspace(string filename);
        string PlugInDir { get; }
        string PlugInPath { get; }
        string ProteinInsightDir { get; }
        string PDBDir { get; }
        string WorkspaceDir { get; }
        string MovieDir { get; }
        /// <summary>
        /// With bNeedUpdate true the renderer's residue selection is refreshed once per call,
        /// however many atoms change.
        /// </summary>
        void SetSelect(bool select, bool bNeedUpdate);
        void UpdateSelect();
        IVP AddVP(IDisplayStyle displayStyle);
        /// <summary>
        /// Each overload appends a new view to VPs in call order, holding the atoms of its
        /// argument. A list takes the atoms of every item, and a chain, model or PDB brings its
        /// HETATM atoms too.
        /// </summary>
        IVP AddVP(List<IAtom> atoms, IDisplayStyle displayStyle);
        IVP AddVP(IAtom atom, IDisplayStyle displayStyle);
        IVP AddVP(List<IResidue> residues, IDisplayStyle displayStyle);
        IVP AddVP(IResidue residue, IDisplayStyle displayStyle);
        IVP AddVP(List<IChain> chains, IDisplayStyle displayStyle);
        IVP AddVP(IChain chain, IDisplayStyle displayStyle);
        IVP AddVP(List<IModel> models, IDisplayStyle displayStyle);
        IVP AddVP(IModel model, IDisplayStyle displayStyle);
        IVP AddVP(List<IPDB> pdbs, IDisplayStyle displayStyle);
        IVP AddVP(IPDB pdb, IDisplayStyle displayStyle);
        /// <summary>
        /// Returns no sooner than the given number of milliseconds.
        /// </summary>
        void Idle(double millisecond);
        IPropertyScene Property { get; }
        IMovie Movie { get; }
        /// <summary>
        /// Null once the workspace is closed.
        /// </summary>
        Device GetDirect3DDevice9();
    }

    public interface IPDB
    {
        string ID { get; }
        string Filename { get; }
        /// <summary>
        /// Chains of every model in model order, so one ID can appear once per model.
        /// </summary>
        List<IChain> Chains { get; }
        List<IModel> Models { get; }
        bool Active { set; }
        void ShowBioUnit();
        void MoveCenter();
        List<IChain> GetChains(string chainID);
        /// <summary>
        /// Looks up by model number, not list index; null when no model has it.
        /// </summary>
        IModel GetModel(int modelNum);
        void SetSelect(bool select, bool bNeedUpdate);
    }

    public interface IModel
    {
        int Num { get; }
        IPDB ParentPDB { get; }
        List<IChain> Chains { get; }
        IChain GetChain(string chainID);
        void SetSelect(bool select, bool bNeedUpdate);
    }

    public interface IChain
    {
        string ID { get; }
        string PDBID { get; }
        IPDB ParentPDB { get; }
        IModel ParentModel { get; }
        string Sequence { get; }
        List<IResidue> GetResidues(string residueName);
        List<IAtom> GetAtoms(string atomName);
        List<IResidue> GetSSResidues(IResidue.ISSType type);
        List<IAtom> Atoms { get; }
        /// <summary>
        /// Atoms leaves out HETATM records, which are listed here; such atoms have a parent chain
        /// but no parent residue.
        /// </summary>
        List<IAtom> HETAtoms { get; }
        List<IResidue> Residues { get; }
        bool IsDNA { get; }
        void SetSelect(bool select, bool bNeedUpdate);
    }

    public interface IResidue
    {
        enum ISSType { Helix, Sheet, Coil }

        string Name { get; }
        string NameOneChar { get; }
        ISSType SSType { get; }
        IAtom AtomN { get; }
        IAtom AtomCa { get; }
        /// <summary>
        /// Null when the residue lacks that atom, as glycine lacks CB.
        /// </summary>
        IAtom AtomCb { get; }
        IAtom AtomC { get; }
        IAtom AtomO { get; }
        bool ExistMainChain { get; }
        IChain ParentChain { get; }
        IPDB ParentPDB { get; }
        List<IAtom> Atoms { get; }
        void SetSelect(bool select, bool bNeedUpdate);
    }

    public interface IAtom
    {
        /// <summary>The element: carbon, nitrogen, oxygen, sulfur, phosphorus, hydrogen or another.</summary>
        enum IType { C, N, O, S, P, H, Other }

        int Num { get; }
        string Name { get; }
        string ResidueName { get; }
        /// <summary>
        /// Setters write through to the viewer's own atom.
        /// </summary>
        float Occupancy { get; set; }
        float Temperature { get; set; }
        float Hydropathy { get; set; }
        bool SideChain { get; }
        IType Type { get; }
        Vector3 Position { get; set; }
        IResidue ParentResidue { get; }
        IChain ParentChain { get; }
        IPDB ParentPDB { get; }
        void SetSelect(bool select, bool bNeedUpdate);
    }

    public interface IVP
    {
        IProperty Property { get; }
        IPropertyWireframe PropertyWireframe { get; }
        IPropertyStick PropertyStick { get; }
        IPropertySpaceFill PropertySpaceFill { get; }
        IPropertyBallnStick PropertyBallnStick { get; }
        IPropertyRibbon PropertyRibbon { get; }
        IPropertySurface PropertySurface { get; }
        IProteinInsight.IDisplayStyle DisplayStyle { get; }
        bool Show { get; }
        bool Select { get; set; }
        void MoveCenter();
        void ViewAll(float time);
        List<IAtom> Atoms { get; }
    }

    public interface IProperty
    {
        IAnnotation AnnotationVP { get; }
        IAnnotation AnnotationAtom { get; }
        IAnnotation AnnotationResidue { get; }
        IClipping[] Clippings { get; }
    }

    public interface IPropertyScene
    {
        string BackgroundTextureFilename { get; }
        IClipping Clipping { get; }
        ILight[] Lights { get; }
        Vector3 CameraPosition { get; }
        void CameraAnimation();
        void CameraAnimation(IVP vp, float time);
        void CameraAnimation(IResidue residue, float time);
        void CameraAnimation(IAtom atom, float time);
    }

    public interface IPropertyWireframe { }
    public interface IPropertyStick { }
    public interface IPropertySpaceFill { }
    public interface IPropertyBallnStick { }
    public interface IPropertyHelix { }
    public interface IPropertySheet { }
    public interface IPropertyCoil { }
    public interface IPropertySurface { }

    public interface IPropertyRibbon
    {
        IPropertyHelix Helix { get; }
        IPropertySheet Sheet { get; }
        IPropertyCoil Coil { get; }
    }

    public interface IClipping { }
    public interface IAnnotation { }
    public interface ILight { }

    public interface IMovie
    {
        enum ICaptionPosition { Top, Center, Bottom }

        /// <summary>
        /// A caption is drawn as a width-by-height PNG in the movie file's folder; starting a movie
        /// again deletes it.
        /// </summary>
        void BeginMovie(string filename, int width, int height, int fps);
        void CancelMovie();
        void Caption(string strCaption, int frame, ICaptionPosition pos, string fontFamily, int fontHeight);
    }
}
