using ProteinInsightInterface;
using System;
using System.Collections.Generic;

internal partial class CDotNetProteinInsight
{
    /// <summary>
    /// Brings PDBs in line with the PDBs the host has open: a wrapper whose PDB is still open is
    /// kept, a newly opened PDB gets a new one, and one whose PDB is closed drops out.
    /// </summary>
    private unsafe void Init()
    {
        foreach (CDotNetPDB pdb in this.m_arrayPDB)
        {
            pdb.m_bUsed = false;
        }
        CProteinVistaApp* app = CProteinVistaApp._pInstance;
        for (int i = 0; i < app->m_arrayPDB.Count; i++)
        {
            CDotNetPDB pdb = this.m_arrayPDB.Find(p => ((CDotNetPDB)p).GetPDB() == app->m_arrayPDB[i]) as CDotNetPDB;
            if (pdb == null)
            {
                pdb = new CDotNetPDB(app->m_arrayPDB[i], this);
                pdb.Init();
                this.m_arrayPDB.Add(pdb);
            }
            pdb.m_bUsed = true;
        }
        this.m_arrayPDB.RemoveAll(p => !((CDotNetPDB)p).m_bUsed);
    }

    /// <summary>
    /// The host shows the selected atoms in a new selection display of that style.
    /// </summary>
    public virtual unsafe IVP AddVP(IProteinInsight.IDisplayStyle displayStyle)
    {
        CSelectionDisplay* display = CProteinVistaApp._pInstance->AddSelectionDisplay((int)displayStyle);
        this.UpdateSelections();
        return this.m_arrayVP.Find(vp => ((CDotNetSelection)vp).m_pSelectionDisplay == display);
    }

    /// <summary>
    /// Brings the view ports in line with the host's selection displays, in the host's order.
    /// </summary>
    private unsafe void UpdateSelections()
    {
        foreach (CDotNetSelection vp in this.m_arrayVP)
        {
            vp.m_bSelectionUsed = false;
        }
        CProteinVistaApp* app = CProteinVistaApp._pInstance;
        Dictionary<IntPtr, IAtom> workspaceAtoms = null;
        for (int i = 0; i < app->m_arraySelectionDisplay.Count; i++)
        {
            CSelectionDisplay* display = app->m_arraySelectionDisplay[i];
            CDotNetSelection selection = this.m_arrayVP.Find(vp => ((CDotNetSelection)vp).m_pSelectionDisplay == display) as CDotNetSelection;
            if (selection == null)
            {
                selection = new CDotNetSelection(display);
                selection.Init(workspaceAtoms ?? (workspaceAtoms = this.WorkspaceAtoms()));
                this.m_arrayVP.Add(selection);
            }
            selection.m_bSelectionUsed = true;
        }
        this.m_arrayVP.RemoveAll(vp => !((CDotNetSelection)vp).m_bSelectionUsed);
    }

    /// <summary>
    /// The workspace's atom wrappers by the native atoms they wrap.
    /// </summary>
    private unsafe Dictionary<IntPtr, IAtom> WorkspaceAtoms()
    {
        Dictionary<IntPtr, IAtom> atoms = new Dictionary<IntPtr, IAtom>();
        foreach (IPDB pdb in this.m_arrayPDB)
        {
            foreach (IChain chain in pdb.Chains)
            {
                foreach (CDotNetAtom atom in chain.Atoms)
                {
                    atoms[(IntPtr)atom.GetUnManagedAtom()] = atom;
                }
                foreach (CDotNetAtom atom in chain.HETAtoms)
                {
                    atoms[(IntPtr)atom.GetUnManagedAtom()] = atom;
                }
            }
        }
        return atoms;
    }
}
