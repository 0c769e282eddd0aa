/*
 * Wraps a native protein structure and its display state in managed objects that implement
 * ProteinInsightInterface, and reads and writes the native fields through raw pointers. The
 * structure is built top-down: a model's Init wraps its chains, each chain's Init wraps its
 * residues and HET atoms, and each residue's Init wraps its atoms, so Init must run before any
 * list property is read. A selection change flows the other way: SetSelect on any level writes the
 * native flag on each atom it covers, then passes one UpdateSelect call up through residue, chain
 * and model to CDotNetPDB. Scene, selection and PDB methods send camera work to the renderer from
 * Module1 when one exists, and the movie class renders caption frames to PNG files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.DirectX;
using SkiaSharp;


[Serializable]
class CDotNetAtom : ProteinInsightInterface.IAtom
{
    /// <summary>
    /// Null for HET atoms built through the chain constructor; SetSelect then reports to m_pChain
    /// instead of a residue.
    /// </summary>
    CDotNetResidue m_pResidue;
    CDotNetChain m_pChain;
    CDotNetPDB m_pPDB;
    /// <summary>
    /// Native atom this object reads and writes in place, so every setter below changes the native
    /// structure directly.
    /// </summary>
    unsafe CAtom* m_pAtom;

    /// <summary>
    /// Used by CDotNetChain.Init for HET atoms, which belong to no residue; the PDB comes from the
    /// chain.
    /// </summary>
    public unsafe CDotNetAtom(CAtom* pAtom, CDotNetChain pChain)
    {
        m_pAtom = pAtom;
        m_pResidue = null;
        m_pChain = pChain;
        m_pPDB = (CDotNetPDB)pChain.ParentPDB;
    }

    /// <summary>
    /// Used by CDotNetResidue.Init; the chain and PDB come from the residue, and all three stay
    /// null when the residue is null.
    /// </summary>
    public unsafe CDotNetAtom(CAtom* pAtom, CDotNetResidue pResidue)
    {
        m_pAtom = pAtom;
        m_pResidue = pResidue;

        if (pResidue != null)
        {
            m_pChain = (CDotNetChain)pResidue.ParentChain;
            m_pPDB = (CDotNetPDB)pResidue.ParentPDB;
        }
        else
        {
            m_pChain = null;
            m_pPDB = null;
        }
    }

    public virtual void Init()
    {
    }

    public unsafe virtual int Num
    {
        get
        {
            return m_pAtom->m_iNum;
        }
    }
    public unsafe virtual string Name
    {
        get
        {
            // Copies the native name into a new managed string on each read, so comparisons
            // elsewhere (residue special atoms, chain GetAtoms) run against a fresh copy every
            // time.
            return new string(m_pAtom->m_szAtomName.GetString());
        }
    }
    public unsafe virtual string ResidueName
    {
        get
        {
            return new string(m_pAtom->m_szResidueName.GetString());
        }
    }
    public unsafe virtual float Occupancy
    {
        get
        {
            return m_pAtom->m_fOccupancy;
        }
        set
        {
            m_pAtom->m_fOccupancy = value;
        }
    }
    public unsafe virtual float Temperature
    {
        get
        {
            return m_pAtom->m_fTemperature;
        }
        set
        {
            m_pAtom->m_fTemperature = value;
        }
    }
    public unsafe virtual float Hydropathy
    {
        get
        {
            return m_pAtom->m_fHydropathy;
        }
        set
        {
            m_pAtom->m_fHydropathy = value;
        }
    }
    public unsafe virtual bool SideChain
    {
        get
        {
            // The native flag is numeric; Convert.ToBoolean turns any nonzero value into true.
            return System.Convert.ToBoolean(m_pAtom->m_bSideChain);
        }
    }
    public unsafe virtual ProteinInsightInterface.IAtom.IType Type
    {
        get
        {
            // Plain cast of the native enum value, so the managed IType must keep the same
            // numbering as the native type.
            return (ProteinInsightInterface.IAtom.IType)m_pAtom->m_eType;
        }
    }
    public unsafe virtual Microsoft.DirectX.Vector3 Position
    {
        get
        {
            // Builds a new Vector3 each read, so changing the returned value does not move the
            // atom; assign Position to write back.
            return new Vector3(m_pAtom->m_vPosition.x, m_pAtom->m_vPosition.y, m_pAtom->m_vPosition.z);
        }
        set
        {
            // Each component is written to the native position separately.
            m_pAtom->m_vPosition.x = value.X;
            m_pAtom->m_vPosition.y = value.Y;
            m_pAtom->m_vPosition.z = value.Z;
        }
    }
    public virtual ProteinInsightInterface.IResidue ParentResidue
    {
        get
        {
            return m_pResidue;
        }
    }

    public virtual ProteinInsightInterface.IChain ParentChain
    {
        get
        {
            return m_pChain;
        }
    }

    public virtual ProteinInsightInterface.IPDB ParentPDB
    {
        get
        {
            return m_pPDB;
        }
    }

    /// <summary>
    /// Lets CDotNetPropertyScene.CameraAnimation pass this atom's native pointer to the renderer.
    /// </summary>
    public unsafe CAtom* GetUnManagedAtom()
    {
        return m_pAtom;
    }

    public unsafe virtual void SetSelect(Boolean select, Boolean bNeedUpdate)
    {
        // The native flag takes 1 or 0; the update then goes to the residue if there is one, else
        // to the chain for a HET atom.
        m_pAtom->m_bSelect = select ? 1 : 0;
        if (m_pResidue != null)
            m_pResidue.UpdateSelect(bNeedUpdate);
        else
            m_pChain.UpdateSelect(bNeedUpdate);
    }
}

/// <summary>
/// Managed view of one native residue. Init fills the atom list and the special-atom array.
/// </summary>
[Serializable]
class CDotNetResidue : ProteinInsightInterface.IResidue
{
    /// <summary>
    /// Held false by SetSelect while it loops over atoms, so the calls the atoms pass up through
    /// UpdateSelect carry false; public, so other code can hold it down too.
    /// </summary>
    public Boolean m_bNeedUpdateSelect;

    List<ProteinInsightInterface.IAtom> m_arrayAtoms;
    /// <summary>
    /// Slots follow s_specialAtomNames: 0 N, 1 CA, 2 CB, 3 C, 4 O; the AtomN to AtomO properties
    /// read these indices.
    /// </summary>
    CDotNetAtom[] m_arrayAtomSpecial;
    static readonly String[] s_specialAtomNames = { "N", "CA", "CB", "C", "O" };

    unsafe CResidue* m_pResidue;
    CDotNetChain m_pChain;
    CDotNetPDB m_pPDB;
    unsafe public CDotNetResidue(CResidue* pResidue, CDotNetChain pChain)
    {
        m_pResidue = pResidue;
        m_pChain = pChain;
        m_pPDB = (CDotNetPDB)pChain.ParentPDB;
        m_bNeedUpdateSelect = true;
    }

    /// <summary>
    /// Wraps the native atoms; a special-atom slot stays null when the residue lacks that atom.
    /// </summary>
    public unsafe virtual void Init()
    {
        m_arrayAtoms = new List<ProteinInsightInterface.IAtom>();
        m_arrayAtomSpecial = new CDotNetAtom[s_specialAtomNames.Length];
        // Atom wrappers keep the native array's order; a residue with no native atoms leaves both
        // lists empty and every special slot null.
        for (int i = 0; i < m_pResidue->m_arrayAtom.Count; i++)
        {
            CDotNetAtom atom = new CDotNetAtom(m_pResidue->m_arrayAtom[i], this);
            atom.Init();
            m_arrayAtoms.Add(atom);
            // Exact, case-sensitive match against the five names: an atom named "CA" gives 1 and
            // fills the AtomCa slot, while any other name gives -1 and fills no slot. If two atoms
            // share a name, the later one overwrites the earlier in its slot.
            int special = Array.IndexOf(s_specialAtomNames, atom.Name);
            if (special >= 0)
                m_arrayAtomSpecial[special] = atom;
        }
    }

    public unsafe virtual string Name
    {
        get
        {
            return new string(m_pResidue->m_szResidueName.GetString());
        }
    }

    public unsafe virtual ProteinInsightInterface.IResidue.ISSType SSType
    {
        get
        {
            // Cast of the native secondary-structure value; GetSSResidues on the chain compares
            // against this.
            return (ProteinInsightInterface.IResidue.ISSType)m_pResidue->m_eSSType;
        }
    }

    public unsafe virtual string NameOneChar
    {
        get
        {
            return new string(m_pResidue->m_szNameOneChar.GetString());
        }
    }

    public virtual ProteinInsightInterface.IAtom AtomN
    {
        get
        {
            // Null when Init found no atom named "N"; the same holds for the other special-atom
            // properties.
            return m_arrayAtomSpecial[0];
        }
    }

    public virtual ProteinInsightInterface.IAtom AtomCa
    {
        get
        {
            return m_arrayAtomSpecial[1];
        }
    }

    public virtual ProteinInsightInterface.IAtom AtomCb
    {
        get
        {
            return m_arrayAtomSpecial[2];
        }
    }

    public virtual ProteinInsightInterface.IAtom AtomC
    {
        get
        {
            return m_arrayAtomSpecial[3];
        }
    }

    public virtual ProteinInsightInterface.IAtom AtomO
    {
        get
        {
            return m_arrayAtomSpecial[4];
        }
    }

    public unsafe virtual Boolean ExistMainChain
    {
        get
        {
            return System.Convert.ToBoolean(m_pResidue->m_bMainChain);
        }
    }
    public virtual ProteinInsightInterface.IChain ParentChain
    {
        get
        {
            return m_pChain;
        }
    }

    public virtual ProteinInsightInterface.IPDB ParentPDB
    {
        get
        {
            return m_pPDB;
        }
    }

    public virtual List<ProteinInsightInterface.IAtom> Atoms
    {
        get
        {
            // Returns the live list, not a copy; CDotNetChain.Init adds these same wrapper objects
            // to the chain's atom list.
            return m_arrayAtoms;
        }
    }

    public unsafe CResidue* GetUnManagedResidue()
    {
        return m_pResidue;
    }

    /// <summary>
    /// Each atom is called with false, so none of them triggers a refresh; only the final
    /// UpdateSelect can carry bNeedUpdate. For a residue of 8 atoms with bNeedUpdate true, the
    /// chain receives 8 calls with false and then one with true.
    /// </summary>
    public virtual void SetSelect(Boolean select, Boolean bNeedUpdate)
    {
        m_bNeedUpdateSelect = false;
        foreach (CDotNetAtom atom in m_arrayAtoms)
            atom.SetSelect(select, false);
        // Restored before the final call; if an atom's SetSelect throws, this line is not reached
        // and the flag stays false.
        m_bNeedUpdateSelect = true;
        UpdateSelect(bNeedUpdate);
    }

    /// <summary>
    /// Passes an update up to the workspace, which refreshes the renderer unless this or an outer
    /// SetSelect holds its m_bNeedUpdateSelect down.
    /// </summary>
    internal void UpdateSelect(Boolean bNeedUpdate)
    {
        // Both the caller's request and this residue's flag must be true for the chain to receive
        // true.
        m_pChain.UpdateSelect(bNeedUpdate && m_bNeedUpdateSelect);
    }
}

/// <summary>
/// Managed view of one native chain. Init fills its residue and atom lists.
/// </summary>
[Serializable]
class CDotNetChain : ProteinInsightInterface.IChain
{
    /// <summary>
    /// Same role as the residue's flag: held false while SetSelect walks its atoms.
    /// </summary>
    public Boolean m_bNeedUpdateSelect;

    unsafe CChain* m_pChain;
    CDotNetModel m_pModel;
    CDotNetPDB m_pPDB;
    /// <summary>
    /// Filled by Init in native order; holds only CDotNetResidue objects, which the foreach casts
    /// in the search methods rely on.
    /// </summary>
    List<ProteinInsightInterface.IResidue> m_arrayResidues;
    List<ProteinInsightInterface.IAtom> m_arrayAtoms;
    List<ProteinInsightInterface.IAtom> m_arrayHETAtoms;

    unsafe public CDotNetChain(CChain* pChain, CDotNetModel pModel)
    {
        m_pChain = pChain;
        m_pModel = pModel;
        m_pPDB = (CDotNetPDB)pModel.ParentPDB;
        m_bNeedUpdateSelect = true;
    }

    /// <summary>
    /// The chain's atoms are its residues' atoms; its HET atoms belong to no residue.
    /// </summary>
    public unsafe virtual void Init()
    {
        m_arrayResidues = new List<ProteinInsightInterface.IResidue>();
        m_arrayAtoms = new List<ProteinInsightInterface.IAtom>();
        m_arrayHETAtoms = new List<ProteinInsightInterface.IAtom>();
        for (int i = 0; i < m_pChain->m_arrayResidue.Count; i++)
        {
            CDotNetResidue residue = new CDotNetResidue(m_pChain->m_arrayResidue[i], this);
            residue.Init();
            m_arrayResidues.Add(residue);
            // Reuses the residue's wrapper objects rather than new ones, so the chain's atom list
            // and its residues' lists share the same instances.
            m_arrayAtoms.AddRange(residue.Atoms);
        }
        for (int i = 0; i < m_pChain->m_arrayHETAtom.Count; i++)
        {
            // Built with the chain constructor, so these atoms report a null ParentResidue and
            // send their selection updates straight to this chain.
            CDotNetAtom atom = new CDotNetAtom(m_pChain->m_arrayHETAtom[i], this);
            atom.Init();
            m_arrayHETAtoms.Add(atom);
        }
    }

    public unsafe virtual string ID
    {
        get
        {
            // The native ID is a single character, turned here into a one-character string;
            // GetChain on the model compares against it.
            return new string(m_pChain->m_chainID, 1);
        }
    }

    public unsafe virtual string PDBID
    {
        get
        {
            return new string(m_pChain->m_szPDBID.GetString());
        }
    }

    public virtual ProteinInsightInterface.IPDB ParentPDB
    {
        get
        {
            return m_pPDB;
        }
    }

    public virtual ProteinInsightInterface.IModel ParentModel
    {
        get
        {
            return m_pModel;
        }
    }

    public unsafe virtual string Sequence
    {
        get
        {
            return new string(m_pChain->m_szSequence.GetString());
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the residue name; returns a new list, empty when nothing
    /// matches.
    /// </summary>
    public virtual List<ProteinInsightInterface.IResidue> GetResidues(String residueName)
    {
        List<ProteinInsightInterface.IResidue> residues = new List<ProteinInsightInterface.IResidue>();

        foreach (CDotNetResidue res in m_arrayResidues)
        {
            if (res.Name == residueName)
                residues.Add(res);
        }
        return residues;
    }

    /// <summary>
    /// Searches only the residues' atoms, not HETAtoms; an empty list comes back when no name
    /// matches.
    /// </summary>
    public virtual List<ProteinInsightInterface.IAtom> GetAtoms(String atomName)
    {
        List<ProteinInsightInterface.IAtom> atoms = new List<ProteinInsightInterface.IAtom>();

        foreach (CDotNetAtom atom in m_arrayAtoms)
        {
            if (atom.Name == atomName)
                atoms.Add(atom);
        }
        return atoms;
    }

    /// <summary>
    /// Compares each residue's SSType with the given value, in chain order.
    /// </summary>
    public virtual List<ProteinInsightInterface.IResidue> GetSSResidues(ProteinInsightInterface.IResidue.ISSType type)
    {
        List<ProteinInsightInterface.IResidue> residues = new List<ProteinInsightInterface.IResidue>();

        foreach (CDotNetResidue res in m_arrayResidues)
        {
            if (res.SSType == type)
                residues.Add(res);
        }

        return residues;
    }

    public virtual List<ProteinInsightInterface.IAtom> Atoms
    {
        get
        {
            return m_arrayAtoms;
        }
    }

    public virtual List<ProteinInsightInterface.IAtom> HETAtoms
    {
        get
        {
            return m_arrayHETAtoms;
        }
    }

    public virtual List<ProteinInsightInterface.IResidue> Residues
    {
        get
        {
            return m_arrayResidues;
        }
    }

    public unsafe virtual Boolean IsDNA
    {
        get
        {
            return System.Convert.ToBoolean(m_pChain->m_bDNA);
        }
    }

    /// <summary>
    /// Covers residue atoms and HET atoms; each atom goes to its residue or to this chain with
    /// false, and only the last UpdateSelect carries the caller's bNeedUpdate.
    /// </summary>
    public virtual void SetSelect(Boolean select, Boolean bNeedUpdate)
    {
        m_bNeedUpdateSelect = false;
        foreach (CDotNetAtom atom in m_arrayAtoms)
            atom.SetSelect(select, false);
        foreach (CDotNetAtom atom in m_arrayHETAtoms)
            atom.SetSelect(select, false);
        m_bNeedUpdateSelect = true;
        UpdateSelect(bNeedUpdate);
    }

    internal void UpdateSelect(Boolean bNeedUpdate)
    {
        // Sends the update on to the model, ANDed with this chain's flag.
        m_pModel.UpdateSelect(bNeedUpdate && m_bNeedUpdateSelect);
    }
}

[Serializable]
class CDotNetModel : ProteinInsightInterface.IModel
{
    /// <summary>
    /// Held false while SetSelect walks the chains.
    /// </summary>
    public Boolean m_bNeedUpdateSelect;

    unsafe CModel* m_pModel;
    List<ProteinInsightInterface.IChain> m_arrayListChains;
    CDotNetPDB m_pPDB;
    unsafe public CDotNetModel(CModel* pModel, CDotNetPDB pdb)
    {
        m_pModel = pModel;
        m_pPDB = pdb;
        m_bNeedUpdateSelect = true;
    }

    public unsafe virtual void Init()
    {
        // Wraps each native chain in order; each chain's Init in turn builds its residues and
        // atoms before the chain is added.
        m_arrayListChains = new List<ProteinInsightInterface.IChain>();
        for (int i = 0; i < m_pModel->m_arrayChain.Count; i++)
        {
            CDotNetChain chain = new CDotNetChain(m_pModel->m_arrayChain[i], this);
            chain.Init();
            m_arrayListChains.Add(chain);
        }
    }

    public unsafe virtual int Num
    {
        get
        {
            return m_pModel->m_iNum;
        }
    }

    public virtual ProteinInsightInterface.IPDB ParentPDB
    {
        get
        {
            return m_pPDB;
        }
    }

    public virtual List<ProteinInsightInterface.IChain> Chains
    {
        get
        {
            return m_arrayListChains;
        }
    }

    /// <summary>
    /// Returns the first chain whose one-character ID equals chainID exactly, or null when none
    /// does.
    /// </summary>
    public virtual ProteinInsightInterface.IChain GetChain(String chainID)
    {
        foreach (CDotNetChain chain in m_arrayListChains)
        {
            if (chain.ID == chainID)
                return chain;
        }
        return null;
    }

    /// <summary>
    /// Chains are called with false, so the whole model's atoms change without a refresh until the
    /// final UpdateSelect.
    /// </summary>
    public virtual void SetSelect(Boolean select, Boolean bNeedUpdate)
    {
        m_bNeedUpdateSelect = false;
        foreach (CDotNetChain chain in m_arrayListChains)
            chain.SetSelect(select, false);
        m_bNeedUpdateSelect = true;
        UpdateSelect(bNeedUpdate);
    }

    internal void UpdateSelect(Boolean bNeedUpdate)
    {
        // Last managed step before CDotNetPDB.UpdateSelect; true arrives there only when the
        // caller asked for it and this model's flag is set.
        m_pPDB.UpdateSelect(bNeedUpdate && m_bNeedUpdateSelect);
    }
}

[Serializable]
partial class CDotNetPDB : ProteinInsightInterface.IPDB
{
    public Boolean m_bNeedUpdateSelect;
    /// <summary>
    /// Public flag that no code in this class reads or writes.
    /// </summary>
    public Boolean m_bUsed;

    private unsafe CPDB* m_pPDB;
    /// <summary>
    /// The object this PDB was created for, kept as passed to the constructor.
    /// </summary>
    CDotNetProteinInsight m_pDotNetProteinVista;

    List<ProteinInsightInterface.IModel> m_arrayListModels;
    List<ProteinInsightInterface.IChain> m_arrayListChains;

    unsafe public CDotNetPDB(CPDB* pPDB, CDotNetProteinInsight proteinVista)
    {
        m_pDotNetProteinVista = proteinVista;
        m_pPDB = pPDB;
        m_bNeedUpdateSelect = true;
    }

    /// <summary>
    /// Copies the native PDB ID string on each read.
    /// </summary>
    public unsafe virtual string ID
    {
        get
        {
            return new string(m_pPDB->m_szPDBID.GetString());
        }
    }

    public unsafe virtual String Filename
    {
        get
        {
            return new string(m_pPDB->m_szPDBFilename.GetString());
        }
    }

    public virtual List<ProteinInsightInterface.IChain> Chains
    {
        get
        {
            return m_arrayListChains;
        }
    }

    public virtual List<ProteinInsightInterface.IModel> Models
    {
        get
        {
            return m_arrayListModels;
        }
    }

    /// <summary>
    /// Sets Active first, then sends a fixed message to the active view's window; with no active
    /// view only Active changes.
    /// </summary>
    public unsafe virtual void ShowBioUnit()
    {
        Active = true;
        CView* p = Module1.GetActiveView();
        if (p != null)
        {
            // SendMessageA is synchronous, so the view handles the message before this method
            // returns.
            Module1.SendMessageA(p->m_hWnd, 273u, 40470u, 0);
        }
    }

    /// <summary>
    /// Order matters: activate this PDB, let the view handle the message, then update the
    /// renderer's camera, then run Module1.PumpMessage; each step is skipped when its view or
    /// renderer is absent, except the pump.
    /// </summary>
    public unsafe virtual void MoveCenter()
    {
        Active = true;

        CView* p = Module1.GetActiveView();
        if (p != null)
        {
            Module1.SendMessageA(p->m_hWnd, 273u, 40417u, 0);
        }

        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            pProteinVistaRenderer->UpdateCameraPosition();
        }

        Module1.PumpMessage();
    }

    /// <summary>
    /// At most one chain per model, since GetChain returns the first match; with 3 models of which
    /// 2 have chain "A", GetChains("A") returns 2 chains. The list's capacity is set to the model
    /// count up front.
    /// </summary>
    public virtual List<ProteinInsightInterface.IChain> GetChains(String chainID)
    {
        List<ProteinInsightInterface.IChain> chains = new List<ProteinInsightInterface.IChain>(m_arrayListModels.Count);

        foreach (ProteinInsightInterface.IModel model in this.m_arrayListModels)
        {
            ProteinInsightInterface.IChain chain = model.GetChain(chainID);
            if (chain != null)
                chains.Add(chain);
        }
        return chains;
    }

    /// <summary>
    /// Linear search by model number; null when no model has that number, and the first match wins
    /// on duplicates.
    /// </summary>
    public virtual ProteinInsightInterface.IModel GetModel(int modelNum)
    {
        foreach (CDotNetModel model in m_arrayListModels)
        {
            if (model.Num == modelNum)
                return model;
        }
        return null;
    }

    public unsafe CPDB* GetPDB()
    {
        return m_pPDB;
    }
}

[Serializable]
class CDotNetPropertyWireframe : ProteinInsightInterface.IPropertyWireframe
{
    /// <summary>
    /// Each display property keeps the selection display pointer it was given; Init does nothing.
    /// </summary>
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertyWireframe(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertyStick : ProteinInsightInterface.IPropertyStick
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertyStick(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertySpaceFill : ProteinInsightInterface.IPropertySpaceFill
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertySpaceFill(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertyBallnStick : ProteinInsightInterface.IPropertyBallnStick
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertyBallnStick(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertyHelix : ProteinInsightInterface.IPropertyHelix
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertyHelix(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertySheet : ProteinInsightInterface.IPropertySheet
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertySheet(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertyCoil : ProteinInsightInterface.IPropertyCoil
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertyCoil(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertyRibbon : ProteinInsightInterface.IPropertyRibbon
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;
    /// <summary>
    /// Helix, sheet and coil are created by Init and stay null until it runs.
    /// </summary>
    public CDotNetPropertyHelix m_propertyHelix;
    public CDotNetPropertySheet m_propertySheet;
    public CDotNetPropertyCoil m_propertyCoil;

    unsafe public CDotNetPropertyRibbon(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    unsafe public virtual void Init()
    {
        // All three sub-properties share this ribbon's selection display pointer.
        m_propertyHelix = new CDotNetPropertyHelix(m_pSelectionDisplay);
        m_propertyHelix.Init();
        m_propertySheet = new CDotNetPropertySheet(m_pSelectionDisplay);
        m_propertySheet.Init();
        m_propertyCoil = new CDotNetPropertyCoil(m_pSelectionDisplay);
        m_propertyCoil.Init();
    }

    public virtual ProteinInsightInterface.IPropertyHelix Helix
    {
        get
        {
            return m_propertyHelix;
        }
    }

    public virtual ProteinInsightInterface.IPropertySheet Sheet
    {
        get
        {
            return m_propertySheet;
        }
    }

    public virtual ProteinInsightInterface.IPropertyCoil Coil
    {
        get
        {
            return m_propertyCoil;
        }
    }
}

[Serializable]
class CDotNetPropertySurface : ProteinInsightInterface.IPropertySurface
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;

    unsafe public CDotNetPropertySurface(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetClipping : ProteinInsightInterface.IClipping
{
    unsafe CSelectionDisplay* m_pSelectionDisplay;
    /// <summary>
    /// Stored index passed in by the creator: CDotNetProperty uses 1 and 2, the scene uses 0.
    /// </summary>
    int m_clipIndex;

    unsafe public CDotNetClipping(CSelectionDisplay* pSelectionDisplay, int clipIndex)
    {
        m_pSelectionDisplay = pSelectionDisplay;
        m_clipIndex = clipIndex;
    }

    public virtual void Init()
    {
    }
}

class CDotNetAnnotation : ProteinInsightInterface.IAnnotation
{
    unsafe CSelectionDisplay* m_pSelectionDisplay;
    int m_iAnnotation; // 0 : ViewPort, 1 : Atom, 2 : Residue
    unsafe public CDotNetAnnotation(CSelectionDisplay* pSelectionDisplay, int index)
    {
        m_pSelectionDisplay = pSelectionDisplay;
        m_iAnnotation = index;
    }
}

[Serializable]
class CDotNetProperty : ProteinInsightInterface.IProperty
{
    unsafe CSelectionDisplay* m_pSelectionDisplay;
    ProteinInsightInterface.IClipping[] m_arrayClippings;
    ProteinInsightInterface.IAnnotation m_annotationVP;
    ProteinInsightInterface.IAnnotation m_annotationAtom;
    ProteinInsightInterface.IAnnotation m_annotationResidue;

    unsafe public CDotNetProperty(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
    }

    unsafe public virtual void Init()
    {
        // Two clippings, with indices 1 and 2, stored at array positions 0 and 1.
        m_arrayClippings = new ProteinInsightInterface.IClipping[2];

        CDotNetClipping c = new CDotNetClipping(m_pSelectionDisplay, 1);
        c.Init();
        m_arrayClippings[0] = c;

        c = new CDotNetClipping(m_pSelectionDisplay, 2);
        c.Init();
        m_arrayClippings[1] = c;

        // Annotation objects get no Init call, unlike the clippings.
        m_annotationVP = new CDotNetAnnotation(m_pSelectionDisplay, 0);
        m_annotationAtom = new CDotNetAnnotation(m_pSelectionDisplay, 1);
        m_annotationResidue = new CDotNetAnnotation(m_pSelectionDisplay, 2);
    }

    public virtual ProteinInsightInterface.IAnnotation AnnotationVP
    {
        get
        {
            return m_annotationVP;
        }
    }

    public virtual ProteinInsightInterface.IAnnotation AnnotationAtom
    {
        get
        {
            return m_annotationAtom;
        }
    }

    public virtual ProteinInsightInterface.IAnnotation AnnotationResidue
    {
        get
        {
            return m_annotationResidue;
        }
    }

    public virtual ProteinInsightInterface.IClipping[] Clippings
    {
        get
        {
            // Returns the array itself, so callers can replace its entries.
            return m_arrayClippings;
        }
    }
}

/// <summary>
/// Managed view of one selection. Init creates the property objects and the atom list.
/// </summary>
[Serializable]
class CDotNetSelection : ProteinInsightInterface.IVP
{
    public unsafe CSelectionDisplay* m_pSelectionDisplay;
    /// <summary>
    /// Set false at construction; no code in this class reads or changes it afterwards.
    /// </summary>
    public bool m_bSelectionUsed;

    CDotNetProperty m_property;
    CDotNetPropertyWireframe m_propertyWireframe;
    CDotNetPropertyStick m_propertyStick;
    CDotNetPropertySpaceFill m_propertySpaceFill;
    CDotNetPropertyBallnStick m_propertyBallnStick;
    CDotNetPropertyRibbon m_propertyRibbon;
    CDotNetPropertySurface m_propertySurface;

    /// <summary>
    /// Holds wrappers shared with the workspace, not new ones, so a selection's atoms are the same
    /// objects found under the chain and residue lists.
    /// </summary>
    List<ProteinInsightInterface.IAtom> m_arrayAtoms;

    unsafe public CDotNetSelection(CSelectionDisplay* pSelectionDisplay)
    {
        m_pSelectionDisplay = pSelectionDisplay;
        m_bSelectionUsed = false;
    }

    /// <summary>
    /// The atom list holds the workspace's own wrappers, looked up by the native atoms they wrap.
    /// </summary>
    unsafe public virtual void Init(Dictionary<IntPtr, ProteinInsightInterface.IAtom> workspaceAtoms)
    {
        // Every property object is given the same selection display pointer.
        m_property = new CDotNetProperty(m_pSelectionDisplay);
        m_property.Init();
        m_propertyWireframe = new CDotNetPropertyWireframe(m_pSelectionDisplay);
        m_propertyWireframe.Init();
        m_propertyStick = new CDotNetPropertyStick(m_pSelectionDisplay);
        m_propertyStick.Init();
        m_propertySpaceFill = new CDotNetPropertySpaceFill(m_pSelectionDisplay);
        m_propertySpaceFill.Init();
        m_propertyBallnStick = new CDotNetPropertyBallnStick(m_pSelectionDisplay);
        m_propertyBallnStick.Init();
        m_propertyRibbon = new CDotNetPropertyRibbon(m_pSelectionDisplay);
        m_propertyRibbon.Init();
        m_propertySurface = new CDotNetPropertySurface(m_pSelectionDisplay);
        m_propertySurface.Init();

        m_arrayAtoms = new List<ProteinInsightInterface.IAtom>();
        // Keeps the native array's order; the dictionary indexer throws KeyNotFoundException if a
        // native atom has no wrapper under its pointer.
        for (int i = 0; i < m_pSelectionDisplay->m_arrayAtom.Count; i++)
            m_arrayAtoms.Add(workspaceAtoms[(IntPtr)m_pSelectionDisplay->m_arrayAtom[i]]);
    }

    public virtual ProteinInsightInterface.IProperty Property
    {
        get
        {
            return m_property;
        }
    }

    public virtual ProteinInsightInterface.IPropertyWireframe PropertyWireframe
    {
        get
        {
            return m_propertyWireframe;
        }
    }

    public virtual ProteinInsightInterface.IPropertyStick PropertyStick
    {
        get
        {
            return m_propertyStick;
        }
    }

    public virtual ProteinInsightInterface.IPropertySpaceFill PropertySpaceFill
    {
        get
        {
            return m_propertySpaceFill;
        }
    }

    public virtual ProteinInsightInterface.IPropertyBallnStick PropertyBallnStick
    {
        get
        {
            return m_propertyBallnStick;
        }
    }

    public virtual ProteinInsightInterface.IPropertyRibbon PropertyRibbon
    {
        get
        {
            return m_propertyRibbon;
        }
    }

    public virtual ProteinInsightInterface.IPropertySurface PropertySurface
    {
        get
        {
            return m_propertySurface;
        }
    }

    public unsafe virtual ProteinInsightInterface.IProteinInsight.IDisplayStyle DisplayStyle
    {
        get
        {
            // Cast of the native display style; the managed IDisplayStyle must share its
            // numbering.
            return (ProteinInsightInterface.IProteinInsight.IDisplayStyle)m_pSelectionDisplay->m_eDisplayStyle;
        }
    }

    public unsafe virtual Boolean Show
    {
        get
        {
            return Convert.ToBoolean(m_pSelectionDisplay->m_bShow);
        }
    }

    public unsafe virtual Boolean Select
    {
        get
        {
            return Convert.ToBoolean(m_pSelectionDisplay->m_bSelect);
        }
        set
        {
            // Writes only the selection's own native flag; unlike the atom SetSelect, nothing is
            // passed up for a refresh.
            m_pSelectionDisplay->m_bSelect = value ? 1 : 0;
        }
    }

    /// <summary>
    /// Same sequence as CDotNetPDB.MoveCenter, except that the first step selects this selection
    /// instead of activating a PDB.
    /// </summary>
    public unsafe virtual void MoveCenter()
    {
        Select = true;

        CView* p = Module1.GetActiveView();
        if (p != null)
        {
            Module1.SendMessageA(p->m_hWnd, 273u, 40417u, 0);
        }

        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            pProteinVistaRenderer->UpdateCameraPosition();
        }

        Module1.PumpMessage();
    }

    public unsafe virtual void ViewAll(float time)
    {
        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            // Passes the address of the native m_sphere field together with the time; nothing
            // happens when there is no renderer.
            pProteinVistaRenderer->ViewAll(&m_pSelectionDisplay->m_sphere, time);
        }
    }

    public virtual List<ProteinInsightInterface.IAtom> Atoms
    {
        get
        {
            return m_arrayAtoms;
        }
    }
}

[Serializable]
class CDotNetLight : ProteinInsightInterface.ILight
{
    /// <summary>
    /// Stored index, 0 or 1 as given by CDotNetPropertyScene.Init.
    /// </summary>
    int m_indexLight;
    public CDotNetLight(int indexLight)
    {
        m_indexLight = indexLight;
    }

    public virtual void Init()
    {
    }
}

[Serializable]
class CDotNetPropertyScene : ProteinInsightInterface.IPropertyScene
{
    ProteinInsightInterface.IClipping m_clipping;
    ProteinInsightInterface.ILight[] m_arrayLights;

    public CDotNetPropertyScene()
    {
    }

    public unsafe virtual void Init()
    {
        // IClipping, ILight 초기화
        m_clipping = new CDotNetClipping(null, 0);
        // Two lights, indices 0 and 1, at the matching array positions.
        m_arrayLights = new ProteinInsightInterface.ILight[2];

        CDotNetLight l = new CDotNetLight(0);
        l.Init();
        m_arrayLights[0] = l;

        l = new CDotNetLight(1);
        l.Init();
        m_arrayLights[1] = l;
    }

    public unsafe virtual string BackgroundTextureFilename
    {
        get
        {
            // The renderer is looked up on each read rather than cached, so the result follows
            // whichever renderer Module1 holds at that moment.
            CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
            if (pProteinVistaRenderer != null)
            {
                return new string(pProteinVistaRenderer->m_sRenderStyle->m_szBackground.GetString());
            }
            // Null means no renderer was available, not an empty background setting.
            return null;
        }
    }

    public virtual ProteinInsightInterface.IClipping Clipping
    {
        get
        {
            return m_clipping;
        }
    }

    public virtual ProteinInsightInterface.ILight[] Lights
    {
        get
        {
            return m_arrayLights;
        }
    }

    public unsafe virtual Microsoft.DirectX.Vector3 CameraPosition
    {
        get
        {
            CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
            if (pProteinVistaRenderer != null)
            {
                // Copies the renderer's camera position into a new vector; changing it does not
                // move the camera.
                return new Microsoft.DirectX.Vector3(pProteinVistaRenderer->m_vCameraPosition.x, pProteinVistaRenderer->m_vCameraPosition.y, pProteinVistaRenderer->m_vCameraPosition.z);
            }

            // With no renderer the origin is returned, so callers cannot tell this apart from a
            // camera truly at (0, 0, 0).
            return new Vector3(0, 0, 0);
        }
    }

    public unsafe virtual void CameraAnimation()
    {
        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            // Calls the renderer's ViewAll with no arguments; with no renderer the call does
            // nothing.
            pProteinVistaRenderer->ViewAll();
        }
    }

    public unsafe virtual void CameraAnimation(ProteinInsightInterface.IVP vp, float time)
    {
        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            // Only a CDotNetSelection carries the native sphere; any other IVP is ignored with no
            // error.
            CDotNetSelection selection = vp as CDotNetSelection;
            if (selection != null)
            {
                pProteinVistaRenderer->ViewAll(&selection.m_pSelectionDisplay->m_sphere, time);
            }
        }
    }

    public unsafe virtual void CameraAnimation(ProteinInsightInterface.IResidue residue, float time)
    {
        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            // Expects a CDotNetResidue, whose native pointer is passed to the renderer along with
            // the time.
            pProteinVistaRenderer->ViewAll((residue as CDotNetResidue).GetUnManagedResidue(), time);
        }
    }

    public unsafe virtual void CameraAnimation(ProteinInsightInterface.IAtom atom, float time)
    {
        CProteinVistaRenderer* pProteinVistaRenderer = Module1.GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            // Expects a CDotNetAtom, whose native pointer is passed to the renderer along with the
            // time.
            pProteinVistaRenderer->ViewAll((atom as CDotNetAtom).GetUnManagedAtom(), time);
        }
    }
}

[Serializable]
partial class CDotNetMovie : ProteinInsightInterface.IMovie
{
    private string m_movieFilename;
    private int m_width, m_height;
    private int m_fps;

    /// <summary>
    /// Parallel lists: entry i of the filenames pairs with entry i of the frame counts, and the
    /// filename count also numbers the next caption file.
    /// </summary>
    private readonly List<string> m_listImageFilename = new List<string>();
    private readonly List<int> m_listImageFrame = new List<int>();

    public CDotNetMovie()
    {
        // Defaults used until BeginMovie: width and height of -1, and 10 frames per second.
        m_movieFilename = "Temp.wmv";
        m_width = -1;
        m_height = -1;
        m_fps = 10;
    }

    public virtual void Init()
    {
    }

    public virtual void BeginMovie(string filename, int width, int height, int fps)
    {
        // CancelMovie runs before the new settings are stored.
        CancelMovie();
        m_movieFilename = filename;
        m_width = width; m_height = height;
        m_fps = fps;
    }

    /// <summary>
    /// Draws the caption, centred across, on an image of the movie's size, and saves it as a PNG
    /// beside the movie file as the next pending frame image, shown for the given frame count.
    /// </summary>
    public virtual void Caption(String strCaption, int frame, ProteinInsightInterface.IMovie.ICaptionPosition pos, String fontFamily, int fontHeight)
    {
        // Built from the next index: with m_movieFilename "out/clip.wmv" and two captions already
        // stored, the file is clip_2.png in the full path of "out". File.Create overwrites any
        // file already there.
        string filename = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(m_movieFilename)),
            Path.GetFileNameWithoutExtension(m_movieFilename) + "_" + m_listImageFilename.Count + ".png");
        // The value is the text baseline. With height 480 and fontHeight 32: Top gives 32, Center
        // gives (480 + 32) / 2 = 256, and any other position gives 480 - 16 = 464.
        float y = pos == ProteinInsightInterface.IMovie.ICaptionPosition.Top ? fontHeight
                : pos == ProteinInsightInterface.IMovie.ICaptionPosition.Center ? (m_height + fontHeight) / 2f
                : m_height - fontHeight / 2f;

        // The bitmap uses the size set by BeginMovie; the using blocks dispose the stream, paint,
        // font, canvas and bitmap in reverse order once the PNG is written.
        using (SKBitmap bitmap = new SKBitmap(m_width, m_height))
        using (SKCanvas canvas = new SKCanvas(bitmap))
        using (SKFont font = new SKFont(SKTypeface.FromFamilyName(fontFamily), fontHeight))
        using (SKPaint paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        using (FileStream stream = File.Create(filename))
        {
            canvas.Clear(SKColors.Black);
            // Drawn at half the width with SKTextAlign.Center, so the caption is centred across;
            // text wider than the image is cut at both edges.
            canvas.DrawText(strCaption, m_width / 2f, y, SKTextAlign.Center, font, paint);
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        }
        // Recorded only after the file is written and closed; if drawing or encoding throws,
        // neither list changes, though the created file may remain.
        m_listImageFilename.Add(filename);
        m_listImageFrame.Add(frame);
    }
}
