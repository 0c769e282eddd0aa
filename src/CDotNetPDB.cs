using System;
using System.Collections.Generic;

partial class CDotNetPDB
{
    /// <summary>
    /// Wraps the PDB's models; Chains holds the chains of every model, in model order.
    /// </summary>
    public unsafe virtual void Init()
    {
        m_arrayListModels = new List<ProteinInsightInterface.IModel>();
        m_arrayListChains = new List<ProteinInsightInterface.IChain>();
        for (int i = 0; i < m_pPDB->m_arrayModel.Count; i++)
        {
            CDotNetModel model = new CDotNetModel(m_pPDB->m_arrayModel[i], this);
            model.Init();
            m_arrayListModels.Add(model);
            m_arrayListChains.AddRange(model.Chains);
        }
    }

    /// <summary>
    /// True makes this PDB the host's active one, which the view's commands act on.
    /// </summary>
    public unsafe virtual Boolean Active
    {
        set
        {
            if (value)
                CProteinVistaApp._pInstance->SetActivePDB(m_pPDB);
        }
    }

    public virtual void SetSelect(Boolean select, Boolean bNeedUpdate)
    {
        m_bNeedUpdateSelect = false;
        foreach (CDotNetModel model in m_arrayListModels)
            model.SetSelect(select, false);
        m_bNeedUpdateSelect = true;
        UpdateSelect(bNeedUpdate);
    }

    internal void UpdateSelect(Boolean bNeedUpdate)
    {
        if (bNeedUpdate && m_bNeedUpdateSelect && m_pDotNetProteinVista.m_bNeedUpdateSelect)
            m_pDotNetProteinVista.UpdateSelect();
    }
}
