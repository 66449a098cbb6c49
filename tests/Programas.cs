using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The programs are started as processes, as the launching app does. --desfazer ends every
// alvetro-timer process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Programas : IDisposable
{
    public static readonly string Bin = AcharBin();
    public readonly string Pasta = Path.Combine(Path.GetTempPath(), "alvetro-" + Guid.NewGuid().ToString("N"));
    // Environment variables given to every program this test starts.
    public readonly Dictionary<string, string> Ambiente = new Dictionary<string, string>();
    private readonly List<Process> iniciados = new List<Process>();

    public Programas()
    {
        Directory.CreateDirectory(Pasta);
    }

    private static string AcharBin()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Makefile")))
        {
            d = Path.GetDirectoryName(d);
        }
        return Path.Combine(d, "bin");
    }

    public Process Iniciar(string exe, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args);
        info.WorkingDirectory = Pasta;
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        foreach (KeyValuePair<string, string> v in Ambiente)
        {
            info.Environment[v.Key] = v.Value;
        }
        Process p = Process.Start(info);
        iniciados.Add(p);
        return p;
    }

    // Runs a program to its end and gives its exit code and standard error.
    public int Rodar(string exe, string args, out string erro)
    {
        Process p = Iniciar(exe, args);
        p.StandardInput.Close();
        erro = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60000), exe + " " + args + " did not end");
        return p.ExitCode;
    }

    public void Dispose()
    {
        foreach (Process p in iniciados)
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            catch
            {
            }
        }
        try
        {
            Directory.Delete(Pasta, true);
        }
        catch
        {
        }
    }
}
