// Part of the stand-in for the native viewer (see ProteinVista.cs): how it opens a PDB file into
// its native structures, from the HEADER, MODEL, HELIX, SHEET, ATOM and HETATM records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static unsafe class CPDBFile
{
    /// <summary>Residue name, one-letter name and Kyte-Doolittle hydropathy.</summary>
    private const string Residues =
        "ALA A 1.8 ARG R -4.5 ASN N -3.5 ASP D -3.5 CYS C 2.5 GLN Q -3.5 GLU E -3.5 GLY G -0.4 " +
        "HIS H -3.2 ILE I 4.5 LEU L 3.8 LYS K -3.9 MET M 1.9 PHE F 2.8 PRO P -1.6 SER S -0.8 " +
        "THR T -0.7 TRP W -0.9 TYR Y -1.3 VAL V 4.2 DA A 0 DC C 0 DG G 0 DT T 0 A A 0 C C 0 G G 0 U U 0";
    private static readonly string[] s_elements = { "C", "N", "O", "S", "P", "H" };
    private static readonly string[] s_mainChain = { "N", "CA", "C", "O", "OXT" };
    private static readonly string[] s_dna = { "DA", "DC", "DG", "DT" };
    private static readonly Dictionary<string, (string oneChar, float hydropathy)> s_residues = ReadResidues();

    private static Dictionary<string, (string, float)> ReadResidues()
    {
        string[] words = Residues.Split(' ');
        Dictionary<string, (string, float)> residues = new Dictionary<string, (string, float)>();
        for (int i = 0; i < words.Length; i += 3)
        {
            residues[words[i]] = (words[i + 1], float.Parse(words[i + 2], CultureInfo.InvariantCulture));
        }
        return residues;
    }

    public static CPDB* Read(string filename)
    {
        CPDB* pdb = Native.New<CPDB>();
        pdb->m_szPDBFilename = CString.From(filename);
        string id = "";
        // Secondary structure ranges: chain, first and last residue number, type (0 helix, 1 sheet).
        List<(char, int, int, int)> ranges = new List<(char, int, int, int)>();
        CModel* model = null;
        CChain* chain = null;
        CResidue* residue = null;
        string residueKey = null;
        foreach (string text in File.ReadLines(filename))
        {
            string line = text.PadRight(80);
            string record = line.Substring(0, 6).TrimEnd();
            if (record == "HEADER")
            {
                id = line.Substring(62, 4).Trim();
            }
            else if (record == "HELIX")
            {
                ranges.Add((line[19], Int(line, 21, 4), Int(line, 33, 4), 0));
            }
            else if (record == "SHEET")
            {
                ranges.Add((line[21], Int(line, 22, 4), Int(line, 33, 4), 1));
            }
            else if (record == "MODEL")
            {
                model = AddModel(pdb, Int(line, 10, 4));
                chain = null;
                residue = null;
            }
            else if (record == "ATOM" || record == "HETATM")
            {
                model = model != null ? model : AddModel(pdb, 1);
                if (chain == null || chain->m_chainID != line[21])
                {
                    chain = GetChain(model, line[21]);
                }
                CAtom* atom = ReadAtom(line, pdb);
                pdb->m_arrayAtom.Add(atom);
                if (record == "HETATM")
                {
                    chain->m_arrayHETAtom.Add(atom);
                    continue;
                }
                // Name, chain, number and insertion code tell one residue from the next.
                string key = line.Substring(17, 10);
                if (residue == null || key != residueKey)
                {
                    residue = Native.New<CResidue>();
                    residue->m_szResidueName = atom->m_szResidueName;
                    residue->m_iNum = Int(line, 22, 4);
                    chain->m_arrayResidue.Add(residue);
                    residueKey = key;
                }
                atom->m_bSideChain = Array.IndexOf(s_mainChain, new string(atom->m_szAtomName.GetString())) < 0 ? 1 : 0;
                residue->m_arrayAtom.Add(atom);
            }
        }
        pdb->m_szPDBID = CString.From(id);
        for (int m = 0; m < pdb->m_arrayModel.Count; m++)
        {
            for (int c = 0; c < pdb->m_arrayModel[m]->m_arrayChain.Count; c++)
            {
                Derive(pdb->m_arrayModel[m]->m_arrayChain[c], pdb, ranges);
            }
        }
        return pdb;
    }

    private static int Int(string line, int start, int length)
    {
        return int.Parse(line.Substring(start, length), CultureInfo.InvariantCulture);
    }

    private static float Float(string line, int start, int length)
    {
        string value = line.Substring(start, length).Trim();
        return value.Length == 0 ? 0 : float.Parse(value, CultureInfo.InvariantCulture);
    }

    private static CModel* AddModel(CPDB* pdb, int num)
    {
        CModel* model = Native.New<CModel>();
        model->m_iNum = num;
        pdb->m_arrayModel.Add(model);
        return model;
    }

    private static CChain* GetChain(CModel* model, char chainID)
    {
        for (int i = 0; i < model->m_arrayChain.Count; i++)
        {
            if (model->m_arrayChain[i]->m_chainID == chainID)
            {
                return model->m_arrayChain[i];
            }
        }
        CChain* chain = Native.New<CChain>();
        chain->m_chainID = chainID;
        model->m_arrayChain.Add(chain);
        return chain;
    }

    private static CAtom* ReadAtom(string line, CPDB* pdb)
    {
        CAtom* atom = Native.New<CAtom>();
        string name = line.Substring(12, 4).Trim();
        string residueName = line.Substring(17, 3).Trim();
        atom->m_iNum = Int(line, 6, 5);
        atom->m_szAtomName = CString.From(name);
        atom->m_szResidueName = CString.From(residueName);
        atom->m_vPosition.x = Float(line, 30, 8);
        atom->m_vPosition.y = Float(line, 38, 8);
        atom->m_vPosition.z = Float(line, 46, 8);
        atom->m_fOccupancy = Float(line, 54, 6);
        atom->m_fTemperature = Float(line, 60, 6);
        atom->m_fHydropathy = s_residues.TryGetValue(residueName, out var known) ? known.hydropathy : 0;
        // Without an element column the element is the first letter of the atom name.
        string element = line.Substring(76, 2).Trim();
        element = element.Length > 0 ? element : name.TrimStart("0123456789".ToCharArray()).Substring(0, 1);
        int type = Array.IndexOf(s_elements, element.ToUpperInvariant());
        atom->m_eType = type < 0 ? s_elements.Length : type;
        atom->m_pPDB = pdb;
        return atom;
    }

    /// <summary>One-letter names and sequence, main chain, DNA and secondary structure.</summary>
    private static void Derive(CChain* chain, CPDB* pdb, List<(char chain, int first, int last, int type)> ranges)
    {
        string sequence = "";
        int dna = chain->m_arrayResidue.Count > 0 ? 1 : 0;
        for (int r = 0; r < chain->m_arrayResidue.Count; r++)
        {
            CResidue* residue = chain->m_arrayResidue[r];
            string name = new string(residue->m_szResidueName.GetString());
            string oneChar = s_residues.TryGetValue(name, out var known) ? known.oneChar : "X";
            residue->m_szNameOneChar = CString.From(oneChar);
            sequence += oneChar;
            dna &= Array.IndexOf(s_dna, name) >= 0 ? 1 : 0;
            int mainChain = 0;
            for (int a = 0; a < residue->m_arrayAtom.Count; a++)
            {
                // N, CA and C, the first three main-chain names, each set one bit.
                int index = Array.IndexOf(s_mainChain, new string(residue->m_arrayAtom[a]->m_szAtomName.GetString()));
                mainChain |= index >= 0 && index < 3 ? 1 << index : 0;
            }
            residue->m_bMainChain = mainChain == 7 ? 1 : 0;
            residue->m_eSSType = 2;
            foreach (var range in ranges)
            {
                if (range.chain == chain->m_chainID && range.first <= residue->m_iNum && residue->m_iNum <= range.last)
                {
                    residue->m_eSSType = range.type;
                }
            }
        }
        chain->m_szSequence = CString.From(sequence);
        chain->m_bDNA = dna;
        chain->m_szPDBID = pdb->m_szPDBID;
    }
}
