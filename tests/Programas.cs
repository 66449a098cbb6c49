using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The programs are started as processes, as the launching app does. --desfazer ends every
// alvetro-timer process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test's temporary folder, with its own registry and task folder, and the processes it
// starts, which end with it.
internal sealed class Programas : IDisposable
{
    public const string KERNEL = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    public static readonly string Raiz = AcharRaiz();
    public static readonly string Bin = Path.Combine(Raiz, "bin");
    public readonly string Pasta = Path.Combine(Path.GetTempPath(), "alvetro-" + Guid.NewGuid().ToString("N"));
    // Environment variables given to every program this test starts.
    public readonly Dictionary<string, string> Ambiente = new Dictionary<string, string>();
    private readonly List<Process> iniciados = new List<Process>();

    public Programas()
    {
        Directory.CreateDirectory(Pasta);
        Ambiente["MONO_REGISTRY_PATH"] = Path.Combine(Pasta, "registro");
        Ambiente["SCHTASKS_TAREFAS"] = Path.Combine(Pasta, "tarefas");
        Ambiente["PATH"] = Path.Combine(Raiz, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
    }

    private static string AcharRaiz()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Makefile")))
        {
            d = Path.GetDirectoryName(d);
        }
        return d;
    }

    public static long DaquiAUmaHora()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3600000;
    }

    // alvetro-timer runs on the runtime copy bin/alvetro-timer, so others see it by that name.
    public Process Iniciar(string exe, string args)
    {
        string runtime = exe == "alvetro-timer.exe" ? Path.Combine(Bin, "alvetro-timer") : "mono";
        ProcessStartInfo info = new ProcessStartInfo(runtime, "\"" + Path.Combine(Bin, exe) + "\" " + args);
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

    public int Rodar(string exe, string args)
    {
        string erro;
        return Rodar(exe, args, out erro);
    }

    // A copy of /bin/sleep at caminho, started: a game or launcher named after the file.
    public Process IniciarCopia(string caminho)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho));
        File.Copy("/bin/sleep", caminho);
        Process p = Process.Start(caminho, "600");
        iniciados.Add(p);
        return p;
    }

    // Writes a config file in its own folder, where the program writes its status beside it.
    public string Config(string pasta, string linhas)
    {
        Directory.CreateDirectory(Path.Combine(Pasta, pasta));
        string arquivo = Path.Combine(Pasta, pasta, "modo.cfg");
        File.WriteAllText(arquivo, linhas);
        return arquivo;
    }

    // Waits for the status file to say estado (any, when null) and gives its JSON.
    public static JsonElement EsperarStatus(string arquivo, string estado, int segundos = 30)
    {
        string texto = null;
        DateTime limite = DateTime.UtcNow.AddSeconds(segundos);
        while (DateTime.UtcNow < limite)
        {
            try
            {
                texto = File.ReadAllText(arquivo);
                JsonElement status = JsonDocument.Parse(texto).RootElement;
                if (estado == null || status.GetProperty("estado").GetString() == estado)
                {
                    return status;
                }
            }
            catch (Exception erro) when (erro is IOException || erro is JsonException)
            {
            }
            Thread.Sleep(200);
        }
        Assert.Fail(arquivo + " did not say " + estado + " in " + segundos + " s: " + texto);
        return default(JsonElement);
    }

    // The folder of a LocalMachine key in the Mono registry of this test.
    public string Chave(string chave)
    {
        return Path.Combine(Pasta, "registro", "LocalMachine", chave.ToLowerInvariant().Replace('\\', '/'));
    }

    public void GravarValores(string chave, string valores)
    {
        Directory.CreateDirectory(Chave(chave));
        File.WriteAllText(Path.Combine(Chave(chave), "values.xml"), "<values>" + valores + "</values>");
    }

    // A value's text as Mono keeps it, null when the value or its key is absent.
    public string Valor(string chave, string nome)
    {
        string arquivo = Path.Combine(Chave(chave), "values.xml");
        if (!File.Exists(arquivo))
        {
            return null;
        }
        foreach (XElement v in XDocument.Load(arquivo).Root.Elements("value"))
        {
            if ((string)v.Attribute("name") == nome)
            {
                return v.Value;
            }
        }
        return null;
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
