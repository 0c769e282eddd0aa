// Does the host's part: opens the PDB files named on the command line in the viewer stand-in,
// then hands the workspace to the plug-in layer and prints what a plug-in sees of it.
using ProteinInsightInterface;
using System;

internal static class Program
{
    private static unsafe void Main(string[] args)
    {
        CProteinVistaApp* app = CProteinVistaApp.Start();
        foreach (string filename in args)
        {
            app->OpenPDB(filename);
        }
        using (CDotNetProteinInsight proteinInsight = new CDotNetProteinInsight())
        {
            proteinInsight.WorkspaceInit();
            foreach (IPDB pdb in proteinInsight.PDBs)
            {
                Console.WriteLine("PDB " + pdb.ID + " (" + pdb.Filename + ")");
                foreach (IModel model in pdb.Models)
                {
                    Console.WriteLine("  model " + model.Num);
                    foreach (IChain chain in model.Chains)
                    {
                        Console.WriteLine("    chain " + chain.ID + ": " + chain.Sequence);
                    }
                }
            }
        }
    }
}
