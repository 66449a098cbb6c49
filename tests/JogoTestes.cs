using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

public class JogoTestes
{
    private const string JOGO = @"SOFTWARE\Alvetro Boost\ModoJogo";

    // The nice value of a process: High is -11 and BelowNormal 10 under Mono.
    private static int Nice(Process p)
    {
        // Splitting after the last ')' keeps a process name with spaces or parentheses from
        // shifting the fields; the text after ") " begins at the state field, so index 16 is the
        // nineteenth stat field, the nice value.
        string stat = File.ReadAllText("/proc/" + p.Id + "/stat");
        return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[16]);
    }

    // A folder of services for the stand-in service manager, each "name status start-mode".
    private static string Servicos(Programas programas, params string[] servicos)
    {
        string pasta = Path.Combine(programas.Pasta, "servicos");
        Directory.CreateDirectory(pasta);
        foreach (string s in servicos)
        {
            string[] campos = s.Split(' ', 2);
            File.WriteAllText(Path.Combine(pasta, campos[0]), campos[1]);
        }
        programas.Ambiente["SCM_SERVICOS"] = pasta;
        return pasta;
    }

    private static string Servico(string pasta, string nome)
    {
        return File.ReadAllText(Path.Combine(pasta, nome)).Split(' ')[0];
    }

    [Fact]
    public void ModoJogoSobeOJogoBaixaOLauncherEPausaServicosAteOJogoAcabar()
    {
        using (Programas programas = new Programas())
        {
            string servicos = Servicos(programas, "WSearch Running 2");
            Process jogo = programas.IniciarCopia(Path.Combine(programas.Pasta, "jogos", "Jogo"));
            Process launcher = programas.IniciarCopia(Path.Combine(programas.Pasta, "launcher", "Discord"));
            // ate is a Unix time in milliseconds one hour ahead; the game is listed as Jogo.exe
            // though the copy is named Jogo.
            string cfg = programas.Config("jogo", "ate=" + Programas.DaquiAUmaHora()
                + "\njogo=Jogo.exe\nbaixar=Discord.exe\nservico=WSearch\nprioridade=1\ntimer=1\n");
            Process instancia = programas.Iniciar("alvetro-timer.exe", "--jogo \"" + cfg + "\"");
            string status = Path.Combine(programas.Pasta, "jogo", "modo-jogo-status.json");
            JsonElement ativo = Programas.EsperarStatus(status, "ativo");
            Assert.Equal("Jogo.exe", ativo.GetProperty("jogo").GetString());
            Assert.Equal(1, ativo.GetProperty("baixados").GetInt32());
            Assert.Equal("[\"WSearch\"]", ativo.GetProperty("servicos").GetRawText());
            Assert.True(ativo.GetProperty("timer").GetBoolean());
            // With prioridade=1 the game gets High and the Discord copy BelowNormal, and WSearch
            // stays stopped while the game runs.
            Assert.Equal(-11, Nice(jogo));
            Assert.Equal(10, Nice(launcher));
            Assert.Equal("Stopped", Servico(servicos, "WSearch"));

            // Ending the game undoes it all: the status goes back to aguardando, the launcher to
            // nice 0 and WSearch to Running, while the instance keeps waiting.
            jogo.Kill();
            jogo.WaitForExit();
            Programas.EsperarStatus(status, "aguardando");
            Assert.Equal(0, Nice(launcher));
            Assert.Equal("Running", Servico(servicos, "WSearch"));

            // Removing the config is what ends the instance, which writes desligado as its last
            // status.
            File.Delete(cfg);
            Assert.True(instancia.WaitForExit(15000));
            Assert.Equal("desligado", Programas.EsperarStatus(status, null).GetProperty("estado").GetString());
        }
    }

    // Each case is an instance of its own, with its own registry, all started together.
    [Fact]
    public void RegrasDoModoJogo()
    {
        using (Programas programas = new Programas())
        {
            string servicos = Servicos(programas, "Outro Running 2");
            Process explorer = programas.IniciarCopia(Path.Combine(programas.Pasta, "nunca", "explorer"));
            Process outro = programas.IniciarCopia(Path.Combine(programas.Pasta, "listas", "Outro"));
            programas.IniciarCopia(Path.Combine(programas.Pasta, "listas", "Alvo"));
            programas.IniciarCopia(Path.Combine(programas.Pasta, "auto", "Achado"));
            programas.IniciarCopia(Path.Combine(programas.Pasta, "vistos", "Visto"));
            string ate = "ate=" + Programas.DaquiAUmaHora() + "\nprioridade=1\n";
            string[,] casos =
            {
                { "nunca", ate + "jogo=explorer.exe\n" },
                { "listas", ate + "jogo=Alvo.exe\nbaixar=Outro.exe\nservico=Outro\n" },
                { "auto", ate + "auto=1\ndir=" + Path.Combine(programas.Pasta, "auto") + "\n" },
                { "vistos", ate + "auto=0\ndir=" + Path.Combine(programas.Pasta, "vistos") + "\n" },
            };
            // MONO_REGISTRY_PATH changes before each start, and Iniciar copies Ambiente at that
            // moment, so each instance keeps its own case's registry folder.
            for (int i = 0; i < casos.GetLength(0); i++)
            {
                string cfg = programas.Config(casos[i, 0], casos[i, 1]);
                programas.Ambiente["MONO_REGISTRY_PATH"] = Path.Combine(programas.Pasta, casos[i, 0], "registro");
                programas.Iniciar("alvetro-timer.exe", "--jogo \"" + cfg + "\"");
            }
            Func<string, string, JsonElement> status = (caso, estado) =>
                Programas.EsperarStatus(Path.Combine(programas.Pasta, caso, "modo-jogo-status.json"), estado);

            // explorer.exe is never taken as a game even when named in jogo, so this instance
            // stays aguardando and the explorer copy keeps nice 0.
            Assert.Equal("aguardando", status("nunca", null).GetProperty("estado").GetString());
            Assert.Equal(0, Nice(explorer));

            // Alvo is active, yet Outro, named in both baixar and servico, is neither lowered nor
            // stopped: baixados is 0 and the service list is empty.
            JsonElement listas = status("listas", "ativo");
            Assert.Equal(0, listas.GetProperty("baixados").GetInt32());
            Assert.Equal("[]", listas.GetProperty("servicos").GetRawText());
            Assert.Equal(0, Nice(outro));
            Assert.Equal("Running", Servico(servicos, "Outro"));

            // With auto=1 the running copy under dir is taken as the game without being named in
            // the config.
            Assert.Equal("Achado.exe", status("auto", "ativo").GetProperty("jogo").GetString());

            // With auto=0 the copy under dir is only listed in vistos and the instance keeps
            // waiting.
            JsonElement vistos = status("vistos", null);
            Assert.Equal("aguardando", vistos.GetProperty("estado").GetString());
            Assert.Equal("[\"Visto.exe\"]", vistos.GetProperty("vistos").GetRawText());
        }
    }

    // A journal left behind by an instance that is gone.
    private static string Diario(Programas programas, string valores)
    {
        // WSearch is stopped with start mode 2 and SysMain is stopped and Disabled; the journal
        // under JOGO names both in Servicos, after any values the caller adds.
        string servicos = Servicos(programas, "WSearch Stopped 2", "SysMain Stopped Disabled");
        programas.GravarValores(JOGO, valores
            + "<value name=\"Servicos\" type=\"string-array\"><string>WSearch</string><string>SysMain</string></value>");
        return servicos;
    }

    // A service set Disabled since is left stopped, and not kept as a failure.
    [Fact]
    public void RepararReiniciaOsServicosDoDiario()
    {
        using (Programas programas = new Programas())
        {
            string servicos = Diario(programas, "");
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--jogo-reparar"));
            Assert.Equal("Running", Servico(servicos, "WSearch"));
            Assert.Equal("Stopped", Servico(servicos, "SysMain"));
            Assert.Null(programas.Valor(JOGO, "Servicos"));
        }
    }

    [Fact]
    public void JogoDesfazerReiniciaOsServicosEApagaOPid()
    {
        using (Programas programas = new Programas())
        {
            // Pid is this test's own process id, so the journal names a process that is still
            // alive; PidInicio is stored as a qword beside it.
            string servicos = Diario(programas, "<value name=\"Pid\" type=\"int\">" + Environment.ProcessId
                + "</value><value name=\"PidInicio\" type=\"qword\">134416610132133320</value>");
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--jogo-desfazer"));
            Assert.Equal("Running", Servico(servicos, "WSearch"));
            Assert.Null(programas.Valor(JOGO, "Servicos"));
            Assert.Null(programas.Valor(JOGO, "Pid"));
            Assert.Null(programas.Valor(JOGO, "PidInicio"));
        }
    }

    [Fact]
    public void DesfazerTudoEncerraOsOutrosEDesfazOGlobalEOModoJogo()
    {
        using (Programas programas = new Programas())
        {
            Servicos(programas);
            programas.GravarValores(Programas.KERNEL, "<value name=\"GlobalTimerResolutionRequests\" type=\"int\">0</value>");
            // --global runs first so there is a value to restore; the later check of 0 shows
            // --desfazer-tudo put the old value back.
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--global"));
            string ate = "ate=" + Programas.DaquiAUmaHora() + "\n";
            Process keeper = programas.Iniciar("alvetro-timer.exe",
                "--config \"" + programas.Config("timer", ate + "sempre=1\n") + "\"");
            Process instancia = programas.Iniciar("alvetro-timer.exe",
                "--jogo \"" + programas.Config("jogo", ate + "jogo=Nenhum.exe\n") + "\"");
            Programas.EsperarStatus(Path.Combine(programas.Pasta, "timer", "modo-timer-status.json"), "ativo");
            Programas.EsperarStatus(Path.Combine(programas.Pasta, "jogo", "modo-jogo-status.json"), "aguardando");
            string tarefas = Path.Combine(programas.Pasta, "tarefas", "Alvetro Boost");
            Directory.CreateDirectory(tarefas);
            File.WriteAllText(Path.Combine(tarefas, "Modo Timer"), "");
            File.WriteAllText(Path.Combine(tarefas, "Modo Jogo"), "");

            // One call must end both the keeper and the game instance, delete both task files and
            // remove the whole JOGO key folder.
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--desfazer-tudo"));
            Assert.True(keeper.WaitForExit(5000));
            Assert.True(instancia.WaitForExit(5000));
            Assert.Equal("0", programas.Valor(Programas.KERNEL, "GlobalTimerResolutionRequests"));
            Assert.Empty(Directory.GetFiles(tarefas));
            Assert.False(Directory.Exists(programas.Chave(JOGO)));
        }
    }
}
