/*
 * Exposes the native viewer to managed plug-ins through IProteinInsight. It keeps managed lists of
 * PDB and VP objects, a property scene and a movie object, and forwards commands to the native
 * application singleton and its renderer through unsafe pointers. The constructor creates only the
 * movie, so WorkspaceInit must run before anything that walks the PDB or VP lists. Calls that
 * change selection or close data end by refreshing renderer statistics and pumping messages, so
 * the native window shows the change.
 */
using Microsoft.DirectX.Direct3D;
using ProteinInsightInterface;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

[Serializable]
internal partial class CDotNetProteinInsight : IProteinInsight, IDisposable
{
    /// <summary>
    /// Starts true. SetSelect holds it false only while it walks the PDB list, then sets it true
    /// again before its single refresh.
    /// </summary>
    public bool m_bNeedUpdateSelect;
    private List<IPDB> m_arrayPDB;
    private List<IVP> m_arrayVP;
    private CDotNetPropertyScene m_pPropertyScene;
    private CDotNetMovie m_pMovie;

    /// <summary>
    /// Leaves both lists and the property scene null, so PDBs returns null and SetSelect throws on
    /// its foreach until WorkspaceInit has run.
    /// </summary>
    public CDotNetProteinInsight()
    {
        this.m_bNeedUpdateSelect = true;
        if (this.m_pMovie == null)
        {
            this.m_pMovie = new CDotNetMovie();
            this.m_pMovie.Init();
        }
    }

    /// <summary>
    /// Both branches clear the same four references: the VP list, property scene and PDB list, then
    /// a forced collection, then the movie and a second collection.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            this.m_arrayVP = null;
            this.m_pPropertyScene = null;
            this.m_arrayPDB = null;
            GC.Collect();
            this.m_pMovie = null;
            GC.Collect();
        }
        else
        {
            this.Clear();
        }
    }

    /// <summary>
    /// Runs the disposing branch, then suppresses finalization for this object.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Clear()
    {
        this.m_arrayVP = null;
        this.m_pPropertyScene = null;
        this.m_arrayPDB = null;
        GC.Collect();
        this.m_pMovie = null;
        GC.Collect();
    }

    /// <summary>
    /// Every field checked below was nulled just above, so each call discards the previous lists
    /// and scene and builds fresh empty ones. Init runs last so it sees the new objects.
    /// </summary>
    public void WorkspaceInit()
    {
        this.m_arrayVP = null;
        this.m_pPropertyScene = null;
        this.m_arrayPDB = null;
        GC.Collect();
        if (this.m_arrayVP == null)
        {
            this.m_arrayVP = new List<IVP>();
        }
        if (this.m_pPropertyScene == null)
        {
            this.m_pPropertyScene = new CDotNetPropertyScene();
            this.m_pPropertyScene.Init();
        }
        if (this.m_arrayPDB == null)
        {
            this.m_arrayPDB = new List<IPDB>();
        }
        this.Init();
    }

    /// <summary>
    /// Unlike Clear, this keeps the movie. PDBs and Property return null until WorkspaceInit runs
    /// again.
    /// </summary>
    public void WorkspaceDestroy()
    {
        this.m_arrayVP = null;
        this.m_pPropertyScene = null;
        this.m_arrayPDB = null;
        GC.Collect();
    }

    public virtual List<IPDB> PDBs => this.m_arrayPDB;

    /// <summary>
    /// Refreshes through UpdateSelections on every read, then hands back the stored list itself
    /// rather than a copy.
    /// </summary>
    public virtual List<IVP> VPs
    {
        get
        {
            this.UpdateSelections();
            return this.m_arrayVP;
        }
    }

    /// <summary>
    /// The argument must be a CDotNetPDB, or the cast throws. The native close runs only when there
    /// is an active view, but Init, the statistics refresh and the message pump still run, and the
    /// result is true either way.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual unsafe bool ClosePDB(IPDB pdb)
    {
        CView* activeView = CProteinVistaApp._pInstance->GetActiveView();
        if (activeView != null)
        {
            ((CProteinVistaView*)activeView)->_ClosePDB(((CDotNetPDB)pdb).GetPDB());
        }
        this.Init();
        CProteinVistaRenderer* pProteinVistaRenderer = CProteinVistaApp._pInstance->GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            ((CD3DApplication*)pProteinVistaRenderer)->DisplayStatistics();
        }
        CProteinVistaApp._pInstance->PumpMessage();
        return true;
    }

    /// <summary>
    /// Sends message 0x10 synchronously to the parent frame of the active view. It returns true
    /// even when there is no view or frame to receive it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual unsafe bool CloseWorkspace()
    {
        CView* activeView = CProteinVistaApp._pInstance->GetActiveView();
        if (activeView != null)
        {
            CFrameWnd* parentFrame = activeView->GetParent();
            if (parentFrame != null)
            {
                parentFrame->SendMessage(0x10, 0, 0);
            }
        }
        return true;
    }

    /// <summary>
    /// Hands off to the application's own save handler and always reports success.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual unsafe bool SaveWorkspace(string filename)
    {
        CProteinVistaApp._pInstance->OnSaveWorkspace();
        return true;
    }

    /// <summary>
    /// An empty native string becomes null rather than "". Otherwise the characters are copied into
    /// a new managed string. The directory properties below use the same pattern.
    /// </summary>
    public virtual unsafe string PlugInDir
    {
        get
        {
            return CProteinVistaApp._pInstance->m_State.m_sPlugInDir.IsEmpty() ? null
                 : new string(CProteinVistaApp._pInstance->m_State.m_sPlugInDir.GetString());
        }
    }

    public virtual unsafe string PlugInPath
    {
        get
        {
            return CProteinVistaApp._pInstance->m_State.m_sPlugInPath.IsEmpty() ? null
                 : new string(CProteinVistaApp._pInstance->m_State.m_sPlugInPath.GetString());
        }
    }

    public virtual unsafe string ProteinInsightDir
    {
        get
        {
            return CProteinVistaApp._pInstance->m_State.m_sProteinInsightDir.IsEmpty() ? null
                 : new string(CProteinVistaApp._pInstance->m_State.m_sProteinInsightDir.GetString());
        }
    }

    public virtual unsafe string PDBDir
    {
        get
        {
            return CProteinVistaApp._pInstance->m_State.m_sPDBDir.IsEmpty() ? null
                 : new string(CProteinVistaApp._pInstance->m_State.m_sPDBDir.GetString());
        }
    }

    public virtual unsafe string WorkspaceDir
    {
        get
        {
            return CProteinVistaApp._pInstance->m_State.m_sWorkspaceDir.IsEmpty() ? null
                 : new string(CProteinVistaApp._pInstance->m_State.m_sWorkspaceDir.GetString());
        }
    }

    public virtual unsafe string MovieDir
    {
        get
        {
            return CProteinVistaApp._pInstance->m_State.m_sMovieDir.IsEmpty() ? null
                 : new string(CProteinVistaApp._pInstance->m_State.m_sMovieDir.GetString());
        }
    }

    /// <summary>
    /// Applies the value to every PDB with per-item updating off, then refreshes once through
    /// UpdateSelect.
    /// </summary>
    public virtual void SetSelect([MarshalAs(UnmanagedType.U1)] bool select,
                                  [MarshalAs(UnmanagedType.U1)] bool bNeedUpdate)
    {
        this.m_bNeedUpdateSelect = false;
        foreach (CDotNetPDB pdb in this.m_arrayPDB)
        {
            pdb.SetSelect(select, false);
        }
        this.m_bNeedUpdateSelect = true;
        this.UpdateSelect();
    }

    /// <summary>
    /// Looks up the renderer once per step and checks each result for null on its own. The order is
    /// residue-selection refresh, then statistics, then the message pump.
    /// </summary>
    public virtual unsafe void UpdateSelect()
    {
        CProteinVistaRenderer* pProteinVistaRenderer = CProteinVistaApp._pInstance->GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            pProteinVistaRenderer->UpdateResidueSelect();
        }
        CProteinVistaRenderer* pRenderer = CProteinVistaApp._pInstance->GetProteinVistaRenderer();
        if (pRenderer != null)
        {
            ((CD3DApplication*)pRenderer)->DisplayStatistics();
        }
        CProteinVistaApp._pInstance->PumpMessage();
    }

    /// <summary>
    /// Clears all selection, selects each given atom, then builds the VP from whatever is currently
    /// selected through the style-only overload. With an empty list nothing is selected when that
    /// overload runs. The other overloads follow the same clear, select, build order for their own
    /// element type.
    /// </summary>
    public virtual IVP AddVP(List<IAtom> atoms, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        foreach (IAtom atom in atoms)
        {
            atom.SetSelect(true, true);
        }
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(IAtom atom, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        atom.SetSelect(true, true);
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(List<IResidue> residues, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        foreach (IResidue residue in residues)
        {
            residue.SetSelect(true, true);
        }
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(IResidue residue, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        residue.SetSelect(true, true);
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(List<IChain> chains, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        foreach (IChain chain in chains)
        {
            chain.SetSelect(true, true);
        }
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(IChain chain, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        chain.SetSelect(true, true);
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(List<IModel> models, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        foreach (IModel model in models)
        {
            model.SetSelect(true, true);
        }
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(IModel model, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        model.SetSelect(true, true);
        return this.AddVP(displayStyle);
    }

    /// <summary>
    /// The list form selects several PDBs, so they all go into one VP.
    /// </summary>
    public virtual IVP AddVP(List<IPDB> pdbs, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        foreach (IPDB pdb in pdbs)
        {
            pdb.SetSelect(true, true);
        }
        return this.AddVP(displayStyle);
    }

    public virtual IVP AddVP(IPDB pdb, IProteinInsight.IDisplayStyle displayStyle)
    {
        this.SetSelect(false, false);
        pdb.SetSelect(true, true);
        return this.AddVP(displayStyle);
    }

    /// <summary>
    /// Unsigned subtraction keeps elapsed time correct across TickCount wraparound. For example, a
    /// start of 0xFFFFFF00 and a current value of 0x00000010 give 0x110 = 272 ms. The loop body
    /// runs at least once even for zero or negative input.
    /// </summary>
    public virtual unsafe void Idle(double millisecond)
    {
        uint startTick = (uint)Environment.TickCount;
        CProteinVistaRenderer* pProteinVistaRenderer = CProteinVistaApp._pInstance->GetProteinVistaRenderer();
        if (pProteinVistaRenderer != null)
        {
            ((CD3DApplication*)pProteinVistaRenderer)->DisplayStatistics();
        }
        CProteinVistaApp._pInstance->PumpMessage();
        do
        {
            CProteinVistaApp._pInstance->MessagePump();
        }
        while ((uint)Environment.TickCount - startTick <= millisecond);
    }

    public virtual IPropertyScene Property => this.m_pPropertyScene;

    public virtual IMovie Movie => this.m_pMovie;

    /// <summary>
    /// Wraps the renderer's native device pointer in a new managed Device on each call, and returns
    /// null when no renderer exists.
    /// </summary>
    public virtual unsafe Device GetDirect3DDevice9()
    {
        CProteinVistaRenderer* pProteinVistaRenderer = CProteinVistaApp._pInstance->GetProteinVistaRenderer();
        return (pProteinVistaRenderer != null) ? new Device((IntPtr)pProteinVistaRenderer->m_pd3dDevice) : null;
    }
}
