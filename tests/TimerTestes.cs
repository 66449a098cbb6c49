/*
 * Tests the timer keeper and the global setting of alvetro-timer through the Programas harness.
 * Keepers are started with --config and watched through modo-timer-status.json, while --global and
 * --desfazer run to their end and are checked in the test's Mono registry. A keeper stops when its
 * config file is deleted or its deadline has passed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

public class TimerTestes
{
    private const string NOSSA = @"SOFTWARE\Alvetro Boost\ModoTimer";

    [Fact]
    public void SemArgumentosMostraUso()
    {
        using (Programas programas = new Programas())
        {
            string erro;
            Assert.Equal(2, programas.Rodar("alvetro-timer.exe", "", out erro));
            Assert.StartsWith("uso: --config <arquivo> | --global", erro);
        }
    }

    [Fact]
    public void KeeperSeguraOTimerEnquantoOJogoRoda()
    {
        using (Programas programas = new Programas())
        {
            string jogos = Path.Combine(programas.Pasta, "games");
            // The sleep copy named jogo in the games folder is found through dir alone, and the
            // status reports its file name.
            programas.IniciarCopia(Path.Combine(jogos, "jogo"));
            string cfg = programas.Config("timer", "ate=" + Programas.DaquiAUmaHora() + "\ndir=" + jogos + "\n");
            Process keeper = programas.Iniciar("alvetro-timer.exe", "--config \"" + cfg + "\"");
            string status = Path.Combine(programas.Pasta, "timer", "modo-timer-status.json");
            JsonElement ativo = Programas.EsperarStatus(status, "ativo");
            Assert.Equal("jogo", ativo.GetProperty("jogo").GetString());
            // timerAtualMs reads 0.5 while the keeper holds the timer.
            Assert.Equal(0.5, ativo.GetProperty("timerAtualMs").GetDouble());
            // Deleting the config tells the keeper to stop: it exits 0 and leaves desligado as its
            // status.
            File.Delete(cfg);
            Assert.True(keeper.WaitForExit(15000));
            Assert.Equal(0, keeper.ExitCode);
            Assert.Equal("desligado", Programas.EsperarStatus(status, null).GetProperty("estado").GetString());
        }
    }

    // Each case is a keeper of its own, all started together while the game runs.
    [Fact]
    public void RegrasDoKeeper()
    {
        using (Programas programas = new Programas())
        {
            string jogos = Path.Combine(programas.Pasta, "games");
            string jogo = Path.Combine(jogos, "jogo");
            programas.IniciarCopia(jogo);
            string ate = "ate=" + Programas.DaquiAUmaHora() + "\n";
            // The third column is the expected estado, null meaning the keeper exits without
            // writing any status; exe matches the full path ignoring case but not a bare name,
            // nome is a pattern matched ignoring case, and ignorar wins over dir, nome and exe
            // alike.
            string[,] casos =
            {
                { "ignorar", ate + "ignorar=^jogo$\ndir=" + jogos + "\nnome=jogo\nexe=" + jogo + "\n", "aguardando" },
                { "exe", ate + "exe=" + jogo.ToUpperInvariant() + "\n", "ativo" },
                { "exeNome", ate + "exe=jogo\n", "aguardando" },
                { "nome", ate + "nome=^JOGO$\n", "ativo" },
                { "sempre", ate + "sempre=1\nresolucao=1000\n", "ativo" },
                { "expirado", "ate=1000\nsempre=1\n", "expirado" },
                { "semAte", "sempre=1\n", null },
            };
            Process[] keepers = new Process[casos.GetLength(0)];
            for (int i = 0; i < keepers.Length; i++)
            {
                string cfg = programas.Config(casos[i, 0], casos[i, 1]);
                keepers[i] = programas.Iniciar("alvetro-timer.exe", "--config \"" + cfg + "\"");
            }
            for (int i = 0; i < keepers.Length; i++)
            {
                string status = Path.Combine(programas.Pasta, casos[i, 0], "modo-timer-status.json");
                if (casos[i, 2] == null)
                {
                    Assert.True(keepers[i].WaitForExit(15000));
                    Assert.False(File.Exists(status));
                    continue;
                }
                // Any estado is taken first and compared after, so a wrong one fails at once, with
                // the case name and the whole status in the message.
                JsonElement visto = Programas.EsperarStatus(status, null);
                Assert.True(casos[i, 2] == visto.GetProperty("estado").GetString(), casos[i, 0] + ": " + visto);
            }
            JsonElement sempre = Programas.EsperarStatus(Path.Combine(programas.Pasta, "sempre", "modo-timer-status.json"), "ativo");
            Assert.Equal("todos os programas", sempre.GetProperty("jogo").GetString());
            Assert.Equal(0.5, sempre.GetProperty("timerAtualMs").GetDouble());
            // Index 5 is the expirado row, whose ate of 1000 ms is long past; reordering casos
            // means changing this index too.
            Process expirado = keepers[5];
            Assert.True(expirado.WaitForExit(15000));
            Assert.Equal(0, expirado.ExitCode);
        }
    }

    [Fact]
    public void GlobalGuardaOValorAntigoEDesfazerOPoeDeVolta()
    {
        using (Programas programas = new Programas())
        {
            // With no kernel key in this test's registry yet, --global exits 1.
            Assert.Equal(1, programas.Rodar("alvetro-timer.exe", "--global"));
            programas.GravarValores(Programas.KERNEL, "<value name=\"GlobalTimerResolutionRequests\" type=\"int\">2</value>");
            // The second run also exits 0 and keeps GlobalAntigo at 2, not the 1 that the first
            // run wrote.
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--global"));
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--global"));
            Assert.Equal("1", programas.Valor(Programas.KERNEL, "GlobalTimerResolutionRequests"));
            Assert.Equal("2", programas.Valor(NOSSA, "GlobalAntigo"));

            string cfg = programas.Config("timer", "ate=" + Programas.DaquiAUmaHora() + "\nsempre=1\n");
            Process keeper = programas.Iniciar("alvetro-timer.exe", "--config \"" + cfg + "\"");
            Programas.EsperarStatus(Path.Combine(programas.Pasta, "timer", "modo-timer-status.json"), "ativo");
            string tarefa = Path.Combine(programas.Pasta, "tarefas", "Alvetro Boost", "Modo Timer");
            Directory.CreateDirectory(Path.GetDirectoryName(tarefa));
            File.WriteAllText(tarefa, "");
            // --desfazer ends the running keeper, deletes the Modo Timer task file, writes back 2
            // and removes the whole ModoTimer key.
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--desfazer"));
            Assert.True(keeper.WaitForExit(5000));
            Assert.False(File.Exists(tarefa));
            Assert.Equal("2", programas.Valor(Programas.KERNEL, "GlobalTimerResolutionRequests"));
            Assert.False(Directory.Exists(programas.Chave(NOSSA)));

            // Without a value to keep, --global notes "ausente" and --desfazer removes its own.
            programas.GravarValores(Programas.KERNEL, "");
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--global"));
            Assert.Equal("ausente", programas.Valor(NOSSA, "GlobalAntigo"));
            Assert.Equal(0, programas.Rodar("alvetro-timer.exe", "--desfazer"));
            // Null means the value itself is removed, not set to a number.
            Assert.Null(programas.Valor(Programas.KERNEL, "GlobalTimerResolutionRequests"));
        }
    }
}
