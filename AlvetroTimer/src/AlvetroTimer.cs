/*
 * Runs as a command-line helper whose first argument picks one of two long-lived keeper loops or a
 * one-shot command. The timer keeper (--config) polls a key=value file, scans processes against
 * its rules and holds a finer system timer resolution while a match is present, releasing it after
 * a grace period. The game keeper (--jogo) uses similar detection, then raises game priority, may
 * drop core 0 from affinity, lowers allowlisted programs and stops allowlisted services,
 * journaling each original value under HKLM before changing it. DesfazerDiario replays that
 * journal on game-keeper start, deactivation and exit and in the game undo commands, so restores
 * survive an interrupted run. Both keepers run singly per mutex, reload the file when its write
 * time changes, stop at an epoch-ms deadline and report through a JSON file beside the config,
 * while --global and --desfazer set and restore a kernel registry value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

internal static class AlvetroTimer
{
    /// <summary>
    /// The Global prefix makes the name machine-wide across sessions, so a second timer keeper
    /// finds it taken and exits with 0.
    /// </summary>
    private const string MUTEX = @"Global\AlvetroBoostModoTimer";
    /// <summary>
    /// Scheduled task path removed by Desfazer through schtasks /Delete.
    /// </summary>
    private const string TAREFA = @"\Alvetro Boost\Modo Timer";
    /// <summary>
    /// Kernel registry value that Global sets to 1 and Desfazer restores from the backup kept under
    /// CHAVE_NOSSA.
    /// </summary>
    private const string CHAVE_KERNEL = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string VALOR_GLOBAL = "GlobalTimerResolutionRequests";
    // Backup do valor global do usuario.
    private const string CHAVE_NOSSA = @"SOFTWARE\Alvetro Boost\ModoTimer";
    /// <summary>
    /// Timer keeper poll period, also used as the wait after killing another instance.
    /// </summary>
    private const int INTERVALO_MS = 3000;
    /// <summary>
    /// Grace period before release: with 3 s polls and a match last seen at t, the empty polls at
    /// about t+3, t+6 and t+9 keep the hold and the one near t+12 drops it. Also the schtasks wait.
    /// </summary>
    private const int SOLTAR_APOS_MS = 10000;
    /// <summary>
    /// Heartbeat: status is rewritten at least this often even when nothing changed, so its ts
    /// field keeps advancing while a keeper runs.
    /// </summary>
    private const int BATIMENTO_MS = 30000;
    /// <summary>
    /// Access right that is enough for QueryFullProcessImageName.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// Information class and control bit passed to SetProcessInformation by IsentarPowerThrottling.
    /// </summary>
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;
    /// <summary>
    /// Game keeper counterparts of the timer mutex, task and key; CHAVE_JOGO holds the Processos
    /// and Servicos journals plus Pid and PidInicio.
    /// </summary>
    private const string MUTEX_JOGO = @"Global\AlvetroBoostModoJogo";
    private const string TAREFA_JOGO = @"\Alvetro Boost\Modo Jogo";
    private const string CHAVE_JOGO = @"SOFTWARE\Alvetro Boost\ModoJogo";
    /// <summary>
    /// Game keeper polls every 2 s and ends a session once no game has been seen for 5 s: seen at
    /// t, empty passes at t+2 and t+4 keep it, the pass near t+6 ends it.
    /// </summary>
    private const int JOGO_INTERVALO_MS = 2000;
    private const int JOGO_SOLTAR_APOS_MS = 5000;
    /// <summary>
    /// Cap on suggested names; vistos is never cleared, so once full the suggestion scan stops for
    /// the life of the process.
    /// </summary>
    private const int MAX_VISTOS = 20;
    /// <summary>
    /// Mirrors the native power throttling state structure; sequential layout keeps the three uints
    /// in native order and Marshal.SizeOf supplies its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottling
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }
    /// <summary>
    /// Resolutions here are in 100 ns units, so 5000 means 0.5 ms; definir true asks for the
    /// resolution and false withdraws this process's request.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desejada, bool definir, out uint atual);
    /// <summary>
    /// Outputs are coarsest, finest and current resolution; a return of 0 means success, which
    /// callers check before using them.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint maisLenta, out uint maisRapida, out uint atual);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint acesso, bool herdar, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder nome, ref int tamanho);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr h, int classe, ref PowerThrottling info, int tamanho);

    /// <summary>
    /// Any exception escaping a mode prints its message and returns 1; a missing or unknown
    /// argument prints usage and returns 2. Options taking a file need two arguments, otherwise
    /// they fall through to usage.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length >= 2 && args[0] == "--config")
            {
                return Rodar(args[1]);
            }
            if (args.Length >= 1 && args[0] == "--global")
            {
                return Global();
            }
            if (args.Length >= 1 && args[0] == "--desfazer")
            {
                return Desfazer();
            }
            if (args.Length >= 1 && args[0] == "--desfazer-tudo")
            {
                return DesfazerTudo();
            }
            if (args.Length >= 2 && args[0] == "--jogo")
            {
                return RodarJogo(args[1]);
            }
            if (args.Length >= 1 && args[0] == "--jogo-desfazer")
            {
                return DesfazerJogo();
            }
            if (args.Length >= 1 && args[0] == "--jogo-reparar")
            {
                return RepararJogo();
            }
        }
        catch (Exception erro)
        {
            Console.Error.WriteLine(erro.Message);
            return 1;
        }
        Console.Error.WriteLine("uso: --config <arquivo> | --global | --desfazer | --jogo <arquivo> | --jogo-desfazer | --jogo-reparar");
        return 2;
    }

    /// <summary>
    /// Rules and settings for the timer keeper; CfgJogo reuses it as Vistos to carry its detection
    /// rules.
    /// </summary>
    private class Config
    {
        /// <summary>
        /// Deadline in Unix epoch milliseconds, compared against AgoraMs; LerConfig rejects a file
        /// where this stays 0 or negative.
        /// </summary>
        public long Ate;
        /// <summary>
        /// Requested resolution in 100 ns units; 5000 is 0.5 ms unless the file sets resolucao.
        /// </summary>
        public uint Resolucao = 5000;
        /// <summary>
        /// When set, the timer is held without scanning processes.
        /// </summary>
        public bool Sempre;
        public string Status;
        /// <summary>
        /// Lowercased path fragments matched by substring; Exes holds full paths compared ignoring
        /// case; Ignorar patterns veto a file name before any other rule.
        /// </summary>
        public List<string> Dirs = new List<string>();
        public List<Regex> Nomes = new List<Regex>();
        public HashSet<string> Exes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<Regex> Ignorar = new List<Regex>();
    }

    /// <summary>
    /// Game keeper settings: Jogos are exact executable names, Baixar and Servicos arrive already
    /// filtered through the allowlists, and Vistos holds the detection rules used in auto mode and
    /// for suggestions.
    /// </summary>
    private class CfgJogo
    {
        public long Ate;
        public uint Resolucao = 5000;
        /// <summary>
        /// Feature switches, each true only when its key is exactly 1.
        /// </summary>
        public bool Prioridade, Afinidade, Timer, Auto;
        public HashSet<string> Jogos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Baixar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Servicos = new List<string>();
        public Config Vistos = new Config();
        public string Status;
    }

    /// <summary>
    /// Only these services may be stopped or restarted; other names are dropped on parse and
    /// skipped on restore.
    /// </summary>
    private static readonly HashSet<string> SERVICOS_PAUSAVEIS =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WSearch", "SysMain", "DiagTrack", "Spooler"
        };

    /// <summary>
    /// Anchored, case-insensitive names that the game keeper never raises, lowers or treats as a
    /// game: core system, shell, security and protection processes and this program's own. The
    /// optional .exe suffix lets it match NomeDe output; a match over 50 ms throws, which the
    /// per-pass catch in RodarJogo absorbs.
    /// </summary>
    private static readonly Regex NUNCA_MEXER = new Regex(
        @"^(system|idle|registry|memory compression|secure system|csrss|smss|wininit|winlogon" +
        @"|services|lsass|lsaiso|svchost|dwm|audiodg|explorer|fontdrvhost|sihost|ctfmon" +
        @"|conhost|taskmgr|msmpeng|nissrv|mpdefendercoreservice|securityhealthservice" +
        @"|securityhealthsystray|smartscreen|vgc|vgtray|vgk|faceit.*|easyanticheat.*" +
        @"|eaanticheat.*|beservice.*|battleye.*|alvetro boost|alvetro-timer)(\.exe)?$",
        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Executable names a baixar entry may name; any other value is ignored on parse, so the game
    /// keeper lowers only these programs.
    /// </summary>
    private static readonly HashSet<string> BAIXAR_PERMITIDOS = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "steamwebhelper.exe", "EpicGamesLauncher.exe", "EpicWebHelper.exe", "Battle.net.exe",
        "EADesktop.exe", "upc.exe", "GalaxyClient.exe", "OneDrive.exe",
        "MicrosoftEdgeUpdate.exe", "GoogleUpdate.exe",
        "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe",
        "Discord.exe", "obs64.exe", "LeagueClient.exe", "LeagueClientUx.exe",
        "LeagueClientUxRender.exe", "wallpaper64.exe", "wallpaper32.exe",
        "webwallpaper32.exe", "LosslessScaling.exe"
    };

    /// <summary>
    /// Each 3 s pass reloads the file if its write time moved, stops at the deadline, looks for a
    /// match (or takes Sempre), holds or releases the resolution and writes status. A deleted
    /// config file or a first load that fails ends the loop, releasing any hold and writing
    /// desligado.
    /// </summary>
    private static int Rodar(string arqConfig)
    {
        bool ganhou;
        // ganhou is false when another process already owns the mutex; the using keeps ownership
        // until return.
        using (new Mutex(true, MUTEX, out ganhou))
        {
            if (!ganhou)
            {
                return 0;
            }
            try
            {
                // Lower priority keeps the scan from competing with the programs it watches;
                // failure to set it is ignored.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch
            {
            }
            IsentarPowerThrottling();
            Config cfg = null;
            DateTime cfgHora = DateTime.MinValue;
            // PID-to-path cache passed to ProcurarJogo and kept across passes.
            Dictionary<int, string> cache = new Dictionary<int, string>();
            bool segurado = false;
            uint resAtual = 0;
            string jogo = null;
            DateTime desde = DateTime.MinValue;
            DateTime ultimoVisto = DateTime.MinValue;
            DateTime ultimoStatus = DateTime.MinValue;
            string statusVisto = null;
            while (true)
            {
                if (!File.Exists(arqConfig))
                {
                    break;
                }
                DateTime horaArquivo = File.GetLastWriteTimeUtc(arqConfig);
                // A failed reload keeps the previous cfg and its time, so the file is retried each
                // pass until a valid version appears; only with no cfg at all does the loop stop.
                if (cfg == null || horaArquivo != cfgHora)
                {
                    Config novo = LerConfig(arqConfig);
                    if (novo != null)
                    {
                        cfg = novo;
                        cfgHora = horaArquivo;
                    }
                    if (cfg == null)
                    {
                        break;
                    }
                }
                // Deadline reached: release any hold and exit with expirado, skipping the
                // desligado write below.
                if (AgoraMs() >= cfg.Ate)
                {
                    if (segurado)
                    {
                        Soltar(resAtual);
                    }
                    GravarStatus(cfg.Status, "expirado", null, DateTime.MinValue);
                    return 0;
                }
                // With Sempre this label takes the place of a process name in the status file.
                string achado = cfg.Sempre ? "todos os programas" : ProcurarJogo(cfg, cache);
                DateTime agoraHora = DateTime.UtcNow;
                // A changed resolucao releases the old request first; if a match is present in
                // this same pass, the block below holds the new value.
                if (segurado && cfg.Resolucao != resAtual)
                {
                    Soltar(resAtual);
                    segurado = false;
                }
                if (achado != null)
                {
                    ultimoVisto = agoraHora;
                    // desde marks when the current hold began and stays until a release.
                    if (!segurado)
                    {
                        Segurar(cfg.Resolucao);
                        resAtual = cfg.Resolucao;
                        segurado = true;
                        desde = agoraHora;
                    }
                    jogo = achado;
                }
                else if (segurado)
                {
                    // Example: last match at 12:00:00, none since; at 12:00:12 ausente is 12000
                    // ms, at least 10000, so the hold is dropped.
                    TimeSpan ausente = agoraHora - ultimoVisto;
                    if (ausente.TotalMilliseconds >= SOLTAR_APOS_MS)
                    {
                        Soltar(resAtual);
                        segurado = false;
                        jogo = null;
                    }
                }
                // Signature of the reported state; status is written only when it changes or the
                // heartbeat expires, so a steady state costs one write per 30 s.
                string visto = segurado ? "ativo|" + jogo : "aguardando";
                if (visto != statusVisto || (agoraHora - ultimoStatus).TotalMilliseconds >= BATIMENTO_MS)
                {
                    GravarStatus(cfg.Status, segurado ? "ativo" : "aguardando", jogo, desde);
                    statusVisto = visto;
                    ultimoStatus = agoraHora;
                }
                Thread.Sleep(INTERVALO_MS);
            }
            // Reached only by break, when the config file is gone or never loaded.
            if (segurado)
            {
                Soltar(resAtual);
            }
            if (cfg != null)
            {
                GravarStatus(cfg.Status, "desligado", null, DateTime.MinValue);
            }
            return 0;
        }
    }

    // Silencioso: nunca pode derrubar o keeper.
    private static void IsentarPowerThrottling()
    {
        // A set control bit with a clear state bit tells Windows to honor this process's timer
        // resolution request instead of ignoring it under power throttling. Both keepers call this
        // once at startup.
        PowerThrottling info = new PowerThrottling();
        info.Version = 1;
        info.ControlMask = PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION;
        info.StateMask = 0;
        try
        {
            SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref info, Marshal.SizeOf(typeof(PowerThrottling)));
        }
        catch
        {
        }
    }

    // Nunca PEDIR mais fino do que o sistema suporta.
    private static void Segurar(uint res)
    {
        uint maisLenta, maisRapida, atual;
        // A request finer than the finest supported is raised to that limit: asking 4000 when the
        // finest is 5000 sets 5000.
        if (NtQueryTimerResolution(out maisLenta, out maisRapida, out atual) == 0 && res < maisRapida)
        {
            res = maisRapida;
        }
        NtSetTimerResolution(res, true, out atual);
    }

    /// <summary>
    /// Withdraws this process's request by passing definir false.
    /// </summary>
    private static void Soltar(uint res)
    {
        uint atual;
        NtSetTimerResolution(res, false, out atual);
    }

    // Varre TODOS os processos do sistema inteiro.
    // O cache guarda o caminho por PID e so sai do cache quando o processo morre —
    // pergunta-se ao Windows "quem e voce" (uma vez por processo novo), nao a cada volta.
    private static string ProcurarJogo(Config cfg, Dictionary<int, string> cache)
    {
        // PIDs seen this pass; cache entries not in it are pruned after the scan.
        HashSet<int> vivos = new HashSet<int>();
        string achado = null;
        // The scan goes on after the first match so every live PID reaches vivos; the first match
        // in enumeration order names the result.
        foreach (Process p in Process.GetProcesses())
        {
            int pid = p.Id;
            p.Dispose();
            // PIDs 0 and 4 are the idle and system processes, whose paths cannot be read.
            if (pid <= 4)
            {
                continue;
            }
            vivos.Add(pid);
            string caminho;
            // A null path (open or query failed) is cached too, so that process is not asked again
            // while it lives.
            if (!cache.TryGetValue(pid, out caminho))
            {
                caminho = CaminhoDo(pid);
                cache[pid] = caminho;
            }
            if (achado == null && caminho != null && EhJogo(cfg, caminho))
            {
                achado = Path.GetFileName(caminho);
            }
        }
        List<int> mortos = new List<int>();
        foreach (int pid in cache.Keys)
        {
            if (!vivos.Contains(pid))
            {
                mortos.Add(pid);
            }
        }
        foreach (int pid in mortos)
        {
            cache.Remove(pid);
        }
        return achado;
    }

    private static string CaminhoDo(int pid)
    {
        // Returns null when the process cannot be opened.
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            StringBuilder nome = new StringBuilder(1024);
            // tamanho goes in as the buffer capacity and comes back as the characters written, so
            // ToString(0, tamanho) cuts the text exactly.
            int tamanho = nome.Capacity;
            return QueryFullProcessImageName(h, 0, nome, ref tamanho) ? nome.ToString(0, tamanho) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    // Qualquer erro nas regras (ex.: timeout de regex) conta como nao-jogo.
    private static bool EhJogo(Config cfg, string caminho)
    {
        try
        {
            return EhJogoRegras(cfg, caminho);
        }
        catch
        {
        }
        return false;
    }

    private static bool EhJogoRegras(Config cfg, string caminho)
    {
        // Name rules see only the file name, while exe entries and dirs see the full path.
        string nome = Path.GetFileName(caminho);
        // Ignore rules run first, so a name matching both an ignore and a nome rule is not a
        // match.
        foreach (Regex r in cfg.Ignorar)
        {
            if (r.IsMatch(nome))
            {
                return false;
            }
        }
        if (cfg.Exes.Contains(caminho))
        {
            return true;
        }
        foreach (Regex r in cfg.Nomes)
        {
            if (r.IsMatch(nome))
            {
                return true;
            }
        }
        // dir entries were lowercased on parse, so lowering the path makes the substring test
        // ignore case: dir=\games\ matches D:\Games\Racer\racer.exe.
        string low = caminho.ToLowerInvariant();
        foreach (string d in cfg.Dirs)
        {
            if (low.Contains(d))
            {
                return true;
            }
        }
        return false;
    }

    private static Config LerConfig(string arq)
    {
        string[] linhas;
        try
        {
            // An unreadable file returns null, which Rodar treats as keeping the last good config.
            linhas = File.ReadAllLines(arq, Encoding.UTF8);
        }
        catch
        {
            return null;
        }
        Config c = new Config();
        foreach (string bruta in linhas)
        {
            string l = bruta.Trim();
            int igual = l.IndexOf('=');
            // igual <= 0 skips lines without = and lines starting with it; the split is at the
            // first =, so values may contain =, and keys must match exactly, untrimmed.
            if (l.Length == 0 || l[0] == '#' || igual <= 0)
            {
                continue;
            }
            string chave = l.Substring(0, igual);
            string valor = l.Substring(igual + 1);
            // Each line has its own try, so a bad number or invalid pattern drops only that line;
            // a repeated scalar key keeps its last value and list keys accumulate.
            try
            {
                switch (chave)
                {
                    case "ate": c.Ate = long.Parse(valor); break;
                    case "resolucao": c.Resolucao = uint.Parse(valor); break;
                    case "sempre": c.Sempre = valor == "1"; break;
                    case "dir": c.Dirs.Add(valor.ToLowerInvariant()); break;
                    case "nome": c.Nomes.Add(NovaRegex(valor)); break;
                    case "exe": c.Exes.Add(valor); break;
                    case "ignorar": c.Ignorar.Add(NovaRegex(valor)); break;
                }
            }
            catch
            {
            }
        }
        // The status file sits in the same directory as the config.
        c.Status = CaminhoStatus(arq, "modo-timer-status.json");
        // A file without a positive ate is rejected whole.
        if (c.Ate <= 0)
        {
            return null;
        }
        return c;
    }

    private static void GravarStatus(string arq, string estado, string jogo, DateTime desde)
    {
        if (string.IsNullOrEmpty(arq))
        {
            return;
        }
        uint maisLenta, maisRapida, atual;
        // atual is in 100 ns units, so 5000 becomes 0.5 ms; a failed query reports 0.
        double timerMs = NtQueryTimerResolution(out maisLenta, out maisRapida, out atual) == 0 ? atual / 10000.0 : 0;
        StringBuilder sb = new StringBuilder("{");
        sb.Append("\"estado\":\"").Append(estado).Append("\",");
        // Only the name passes through Json escaping; estado values come from fixed literals.
        sb.Append("\"jogo\":").Append(jogo == null ? "null" : "\"" + Json(jogo) + "\"").Append(",");
        sb.Append("\"desde\":").Append(desde == DateTime.MinValue ? "null" : "\"" + desde.ToString("o") + "\"").Append(",");
        // Invariant culture keeps a dot as decimal separator in any locale: 0.5 prints as 0.5 and
        // 1.0 as 1.
        sb.Append("\"timerAtualMs\":").Append(timerMs.ToString("0.####", CultureInfo.InvariantCulture)).Append(",");
        sb.Append("\"pid\":").Append(Process.GetCurrentProcess().Id).Append(",");
        sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\"}");
        EscreverSeguro(arq, sb.ToString());
    }

    private static string CaminhoStatus(string arqConfig, string nome)
    {
        try
        {
            // A path that cannot be resolved yields null, and both status writers then skip
            // writing.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(arqConfig)), nome);
        }
        catch
        {
            return null;
        }
    }

    private static bool EhLink(string caminho)
    {
        try
        {
            // Any reparse point, such as a symbolic link or junction, counts; a missing or
            // unreadable path counts as not a link.
            return (File.GetAttributes(caminho) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    // Nao escreve atraves de link/juncao; grava num temporario e troca pelo arquivo final.
    private static void EscreverSeguro(string arq, string texto)
    {
        if (string.IsNullOrEmpty(arq))
        {
            return;
        }
        try
        {
            string diretorio = Path.GetDirectoryName(arq);
            if (EhLink(diretorio) || EhLink(arq))
            {
                return;
            }
            // A random suffix with CreateNew means the write goes to a new file; if a file with
            // that name exists, the create throws instead of writing into it.
            string temporario = arq + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream fs = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write))
            {
                // UTF-8 without a byte order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(texto);
                fs.Write(bytes, 0, bytes.Length);
            }
            // The old file is deleted first because File.Move throws when the target exists. Any
            // error in these steps is swallowed, so writing status never stops a keeper.
            if (File.Exists(arq))
            {
                File.Delete(arq);
            }
            File.Move(temporario, arq);
        }
        catch
        {
        }
    }

    static Regex NovaRegex(string v)
    {
        // Slow matches throw RegexMatchTimeoutException after 50 ms, which EhJogo turns into no
        // match.
        return new Regex(v, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));
    }

    private static string Json(string s)
    {
        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled: a"b becomes a\"b.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static long AgoraMs()
    {
        // Unix epoch milliseconds, the scale used by ate in both config files.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    // Guarda o valor original do usuario uma vez; Desfazer o restaura.
    private static int Global()
    {
        // CreateSubKey opens or creates the backup key; a missing kernel key returns 1.
        using (RegistryKey nossa = Registry.LocalMachine.CreateSubKey(CHAVE_NOSSA))
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CHAVE_KERNEL, true))
        {
            if (k == null)
            {
                return 1;
            }
            // The backup is written only once, so repeated runs keep the value from before the
            // first; a missing original is stored as the string ausente and any other as its text.
            if (nossa.GetValue("GlobalAntigo") == null)
            {
                object antigo = k.GetValue(VALOR_GLOBAL);
                nossa.SetValue("GlobalAntigo", antigo == null ? "ausente" : Convert.ToString(antigo));
            }
            k.SetValue(VALOR_GLOBAL, 1, RegistryValueKind.DWord);
        }
        return 0;
    }

    private static int Desfazer()
    {
        // Stops other timer keepers by process name, sparing itself and the verified game keeper,
        // then removes the task, restores the kernel value and deletes the backup key.
        int eu = Process.GetCurrentProcess().Id;
        // 0 when no live game keeper matches the stored PID and start time, so only this process
        // is spared.
        int jogo = PidDoJogo();
        foreach (Process p in Process.GetProcessesByName("alvetro-timer"))
        {
            try
            {
                if (p.Id != eu && p.Id != jogo)
                {
                    p.Kill();
                    // Waits up to 3 s for each exit; errors such as denied access or an already
                    // exited process are ignored.
                    p.WaitForExit(INTERVALO_MS);
                }
            }
            catch
            {
            }
            p.Dispose();
        }
        try
        {
            ProcessStartInfo info = new ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + TAREFA + "\" /F");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (Process tarefa = Process.Start(info))
            {
                tarefa.WaitForExit(SOLTAR_APOS_MS);
            }
        }
        catch
        {
        }
        using (RegistryKey nossa = Registry.LocalMachine.OpenSubKey(CHAVE_NOSSA))
        {
            // A missing key or backup leaves the kernel value as it is.
            object antigo = nossa == null ? null : nossa.GetValue("GlobalAntigo");
            if (antigo != null)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CHAVE_KERNEL, true))
                {
                    if (k != null)
                    {
                        string texto = Convert.ToString(antigo);
                        int valor;
                        // ausente means the value did not exist before, so it is deleted;
                        // non-numeric text leaves it unchanged.
                        if (texto == "ausente")
                        {
                            k.DeleteValue(VALOR_GLOBAL, false);
                        }
                        else if (int.TryParse(texto, out valor))
                        {
                            k.SetValue(VALOR_GLOBAL, valor, RegistryValueKind.DWord);
                        }
                    }
                }
            }
        }
        try
        {
            // Exceptions from the restore above are not caught, so reaching this point means the
            // restore ran without throwing; otherwise the backup stays for another attempt.
            Registry.LocalMachine.DeleteSubKeyTree(CHAVE_NOSSA, false);
        }
        catch
        {
        }
        return 0;
    }

    private static int DesfazerTudo()
    {
        // Kills every other instance, game keeper included, before the undo steps, so
        // DesfazerDiario replays the journal with no keeper still adding to it.
        int eu = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName("alvetro-timer"))
        {
            try
            {
                if (p.Id != eu)
                {
                    p.Kill();
                    p.WaitForExit(INTERVALO_MS);
                }
            }
            catch
            {
            }
            p.Dispose();
        }
        // Desfazer covers the timer side; DesfazerDiario restores journaled priorities and
        // services before the key holding that journal is deleted.
        Desfazer();
        DesfazerDiario();
        try
        {
            ProcessStartInfo info = new ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + TAREFA_JOGO + "\" /F");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (Process tarefa = Process.Start(info))
            {
                tarefa.WaitForExit(SOLTAR_APOS_MS);
            }
        }
        catch
        {
        }
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(CHAVE_JOGO, false);
        }
        catch
        {
        }
        return 0;
    }

    // Modo jogo (--jogo): quando um processo parece jogo, sobe a prioridade, pode
    // restringir a afinidade, rebaixa launchers, pausa servicos e segura o timer.
    private static int RodarJogo(string arqConfig)
    {
        bool ganhou;
        using (new Mutex(true, MUTEX_JOGO, out ganhou))
        {
            if (!ganhou)
            {
                return 0;
            }
            try
            {
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch { }
            IsentarPowerThrottling();
            // Replays any journal left by an earlier run that ended without cleanup, before this
            // run adds entries.
            DesfazerDiario();
            var eu = Process.GetCurrentProcess();
            try
            {
                // Pid and PidInicio let PidDoJogo confirm this process later; the start time
                // guards against a reused PID.
                GravarValorJogo("Pid", eu.Id);
                try
                {
                    using (var k = Registry.LocalMachine.CreateSubKey(CHAVE_JOGO))
                    {
                        // Start time as a file-time QWord, read back as long by PidDoJogo.
                        k.SetValue("PidInicio", eu.StartTime.ToFileTimeUtc(), RegistryValueKind.QWord);
                    }
                }
                catch { }
            }
            finally
            {
                eu.Dispose();
            }

            CfgJogo cfg = null;
            DateTime cfgHora = DateTime.MinValue;
            var cache = new Dictionary<int, string>();
            // aplicados holds PIDs already passed to Subir and rebaixados those already lowered;
            // both are cleared when a session ends so the next one starts fresh.
            var aplicados = new HashSet<int>();
            var rebaixados = new HashSet<int>();
            // pausados and falhas feed the status file; falhas holds names whose raise failed.
            var pausados = new List<string>();
            var falhas = new List<string>();
            // Names suggested by the detection rules in non-auto mode, kept across sessions and
            // capped at MAX_VISTOS.
            var vistos = new List<string>();
            bool ativo = false;
            bool segurado = false;
            uint resAtual = 0;
            string jogo = null;
            // State written on exit; the deadline break sets expirado.
            string estadoSalvo = "desligado";
            DateTime desde = DateTime.MinValue;
            DateTime ultimoVisto = DateTime.MinValue;

            DateTime ultimoStatus = DateTime.MinValue;
            string statusVisto = null;
            try
            {
            while (true)
            {
                // Each pass runs under its own try so an exception ends only that pass; the outer
                // finally still restores when the loop ends.
                try
                {
                if (!File.Exists(arqConfig))
                {
                    break;
                }
                DateTime horaArquivo = File.GetLastWriteTimeUtc(arqConfig);
                if (cfg == null || horaArquivo != cfgHora)
                {
                    CfgJogo novo = LerCfgJogo(arqConfig);
                    if (novo != null)
                    {
                        cfg = novo;
                        cfgHora = horaArquivo;
                    }
                    if (cfg == null)
                    {
                        break;
                    }
                }
                // Unlike Rodar, the deadline breaks into the shared finally so the journal is
                // replayed.
                if (AgoraMs() >= cfg.Ate)
                {
                    estadoSalvo = "expirado";
                    break;
                }
                DateTime agoraHora = DateTime.UtcNow;
                string jogoAgora = null;
                var vivosNaVolta = new HashSet<int>();
                // One snapshot serves the game, lowering and suggestion scans; every Process in it
                // is disposed in the finally.
                var processos = Process.GetProcesses();
                try
                {
                    foreach (var p in processos)
                    {
                        int pid = p.Id;
                        if (pid <= 4)
                        {
                            continue;
                        }
                        vivosNaVolta.Add(pid);
                        string nome = NomeDe(p);
                        // Protected names are skipped before any rule, so they never count as a
                        // game.
                        if (nome == null || NUNCA_MEXER.IsMatch(nome))
                        {
                            continue;
                        }
                        // jogo entries match by name; in auto mode the path rules are tried too,
                        // but not for names configured to be lowered, which are never detected as
                        // games.
                        bool eJogo = cfg.Jogos.Contains(nome);
                        if (!eJogo && cfg.Auto && !cfg.Baixar.Contains(nome))
                        {
                            string caminho;
                            if (!cache.TryGetValue(pid, out caminho))
                            {
                                caminho = CaminhoDo(pid);
                                cache[pid] = caminho;
                            }
                            if (caminho != null && EhJogo(cfg.Vistos, caminho))
                            {
                                eJogo = true;
                            }
                        }
                        if (!eJogo)
                        {
                            continue;
                        }
                        // The first game in enumeration order names the session; later ones are
                        // still raised.
                        if (jogoAgora == null)
                        {
                            jogoAgora = nome;
                        }
                        // Session start happens on the first game seen: services are stopped and,
                        // if timer is on, the resolution is held.
                        if (!ativo)
                        {
                            ativo = true;
                            desde = agoraHora;
                            PausarServicos(cfg, pausados);
                            if (cfg.Timer)
                            {
                                Segurar(cfg.Resolucao);
                                resAtual = cfg.Resolucao;
                                segurado = true;
                            }
                        }
                        // HashSet.Add returns false for a known PID, so each game process is
                        // raised at most once per session, even after a failed raise.
                        if (aplicados.Add(pid))
                        {
                            Subir(p, nome, cfg, falhas);
                        }
                    }
                    // Lowering runs only in a pass that saw a game, skipping game PIDs and those
                    // already lowered.
                    if (jogoAgora != null)
                    {
                        ultimoVisto = agoraHora;
                        foreach (var p in processos)
                        {
                            int pid = p.Id;
                            if (pid <= 4 || aplicados.Contains(pid) || rebaixados.Contains(pid))
                            {
                                continue;
                            }
                            string nome = NomeDe(p);
                            if (nome == null || !cfg.Baixar.Contains(nome))
                            {
                                continue;
                            }
                            if (NUNCA_MEXER.IsMatch(nome))
                            {
                                continue;
                            }
                            rebaixados.Add(pid);
                            Baixar(p, nome);
                        }
                    }
                    // Without auto mode the rules only suggest: matching names not already listed
                    // as jogo are collected for the status file and never acted on.
                    if (!cfg.Auto)
                    {
                        foreach (var p in processos)
                        {
                            if (vistos.Count >= MAX_VISTOS)
                            {
                                break;
                            }
                            int pid = p.Id;
                            if (pid <= 4)
                            {
                                continue;
                            }
                            string nome = NomeDe(p);
                            if (nome == null || cfg.Jogos.Contains(nome) || vistos.Contains(nome))
                            {
                                continue;
                            }
                            string caminho;
                            if (!cache.TryGetValue(pid, out caminho))
                            {
                                caminho = CaminhoDo(pid);
                                cache[pid] = caminho;
                            }
                            if (caminho != null && EhJogo(cfg.Vistos, caminho))
                            {
                                vistos.Add(nome);
                            }
                        }
                    }
                }
                finally
                {
                    foreach (var p in processos)
                    {
                        p.Dispose();
                    }
                }
                // Drop cache entries for PIDs absent from this snapshot.
                var mortos = new List<int>();
                foreach (int pid in cache.Keys)
                {
                    if (!vivosNaVolta.Contains(pid))
                    {
                        mortos.Add(pid);
                    }
                }
                foreach (int pid in mortos)
                {
                    cache.Remove(pid);
                }
                // jogo keeps the last seen name through empty passes inside the grace period.
                if (jogoAgora != null)
                {
                    jogo = jogoAgora;
                }
                else if (ativo)
                {
                    TimeSpan sem = agoraHora - ultimoVisto;
                    if (sem.TotalMilliseconds >= JOGO_SOLTAR_APOS_MS)
                    {
                        if (segurado)
                        {
                            Soltar(resAtual);
                            segurado = false;
                        }
                        // Restores priorities, affinity and services from the journal, then clears
                        // the per-session sets so a returning game opens a new session.
                        DesfazerDiario();
                        ativo = false;
                        jogo = null;
                        aplicados.Clear();
                        rebaixados.Clear();
                        pausados.Clear();
                        falhas.Clear();
                    }
                }
                // Lowered and failure counts are part of the signature, so a change in either
                // triggers a status write.
                string visto = !ativo ? "aguardando|" + vistos.Count
                    : "ativo|" + jogo + "|" + rebaixados.Count + "|" + falhas.Count;
                if (visto != statusVisto || (agoraHora - ultimoStatus).TotalMilliseconds >= BATIMENTO_MS)
                {
                    GravarStatusJogo(cfg.Status, ativo ? "ativo" : "aguardando", jogo, desde, cfg,
                        rebaixados.Count, pausados, falhas, vistos);
                    statusVisto = visto;
                    ultimoStatus = agoraHora;
                }
                }
                catch (Exception) { /* uma volta ruim nao derruba o vigia: volta no proximo tick */ }
                // Sleep is outside the per-pass try, so a failing pass still waits 2 s.
                Thread.Sleep(JOGO_INTERVALO_MS);
            }
            }
            finally
            {
                // cfg.Resolucao can have changed through a config reload since the timer was held.
                // Release uses the held value, since a set call must be undone with the same value.
                if (segurado && cfg != null)
                {
                    Soltar(resAtual);
                }
                // Replays the journal and removes the PID values, so a later Desfazer no longer
                // spares this PID.
                DesfazerDiario();
                ApagarValorJogo("Pid");
                ApagarValorJogo("PidInicio");
                if (cfg != null)
                {
                    // Final status has empty lists and a zero count, keeping only the suggestions.
                    GravarStatusJogo(cfg.Status, estadoSalvo, null, DateTime.MinValue, cfg, 0,
                        new List<string>(), new List<string>(), vistos);
                }
            }
            return 0;
        }
    }

    private static string NomeDe(Process p)
    {
        try
        {
            // ProcessName has no extension, so .exe is appended to match config and allowlist
            // names; an exited process throws and yields null.
            return p.ProcessName + ".exe";
        }
        catch
        {
            return null;
        }
    }

    // Afinidade: tira o nucleo 0 do jogo.
    private static void Subir(Process p, string nome, CfgJogo cfg, List<string> falhas)
    {
        try
        {
            // The start time is journaled with the PID so a restore can skip a different process
            // that reused it.
            long inicio = p.StartTime.ToFileTimeUtc();
            ProcessPriorityClass original = p.PriorityClass;
            long original_aff = 0;
            long novo_aff = 0;
            // Only on 4 or more logical processors. Example: mask 0xFF becomes 0xFE; a mask of
            // only 0x1 would become 0 and a mask already without bit 0 would not change, so both
            // are skipped.
            if (cfg.Afinidade && Environment.ProcessorCount >= 4)
            {
                long todos = p.ProcessorAffinity.ToInt64();
                long semZero = todos & ~1L;
                if (semZero != 0 && semZero != todos)
                {
                    original_aff = todos;
                    novo_aff = semZero;
                }
            }

            // Processes already at High or RealTime are left alone.
            bool sobe = cfg.Prioridade
                && original != ProcessPriorityClass.High
                && original != ProcessPriorityClass.RealTime;
            // Nothing to change, so nothing is journaled.
            if (!sobe && novo_aff == 0)
            {
                return;
            }
            // Entry pid|start|class|affinity|name is journaled before any change, with affinity 0
            // meaning affinity was untouched. If this write throws, the catch records a failure
            // and nothing is changed.
            Anotar("Processos", p.Id + "|" + inicio + "|" + ((int)original) + "|" + original_aff + "|" + nome);
            if (sobe)
            {
                p.PriorityClass = ProcessPriorityClass.High;
            }
            if (novo_aff != 0)
            {
                p.ProcessorAffinity = new IntPtr(novo_aff);
            }
        }
        catch
        {
            if (!falhas.Contains(nome))
            {
                falhas.Add(nome);
            }
        }
    }

    private static void Baixar(Process p, string nome)
    {
        try
        {
            // Processes already at Idle or BelowNormal are left alone and not journaled; others
            // are journaled with affinity 0 and set to BelowNormal. Errors are ignored without a
            // failure entry.
            ProcessPriorityClass original = p.PriorityClass;
            if (original == ProcessPriorityClass.Idle ||
                original == ProcessPriorityClass.BelowNormal)
            {
                return;
            }
            Anotar("Processos", p.Id + "|" + p.StartTime.ToFileTimeUtc() + "|" + ((int)original) + "|0|" + nome);
            p.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch { }
    }

    private static void PausarServicos(CfgJogo cfg, List<string> pausados)
    {
        foreach (string s in cfg.Servicos)
        {
            // Each name is checked against the allowlist again before use.
            if (!SERVICOS_PAUSAVEIS.Contains(s))
            {
                continue;
            }
            try
            {
                using (var sc = new ServiceController(s))
                {
                    // Services not running or not stoppable are skipped, so they are neither
                    // journaled nor restarted later.
                    if (sc.Status != ServiceControllerStatus.Running
                        || !sc.CanStop)
                    {
                        continue;
                    }
                    // Journaled before Stop, so an interrupted run still restarts the service on
                    // replay.
                    Anotar("Servicos", s);
                    sc.Stop();
                    try
                    {
                        // Waits up to 8 s; a timeout is ignored and the service still counts as
                        // paused.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(8));
                    }
                    catch { }
                    pausados.Add(s);
                }
            }
            catch { }
        }
    }

    private static void DesfazerDiario()
    {
        // Without the key there is nothing to replay and the method returns.
        string[] processos = null;
        string[] servicos = null;
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(CHAVE_JOGO))
            {
                if (k == null)
                {
                    return;
                }
                processos = k.GetValue("Processos") as string[];
                servicos = k.GetValue("Servicos") as string[];
            }
        }
        catch
        {
            return;
        }
        if (processos != null)
        {
            // Walks newest to oldest, so when a PID was journaled twice the oldest entry is
            // applied last and its original value wins.
            for (int i = processos.Length - 1; i >= 0; i--)
            {
                string[] campos = processos[i].Split('|');
                // At least four fields are needed; the name in the fifth is not used here.
                if (campos.Length < 4)
                {
                    continue;
                }
                int pid;
                long inicio, aff;
                int classe;
                if (!int.TryParse(campos[0], out pid)
                    || !long.TryParse(campos[1], out inicio)
                    || !int.TryParse(campos[2], out classe)
                    || !long.TryParse(campos[3], out aff))
                {
                    continue;
                }
                try
                {
                    using (var p = Process.GetProcessById(pid))
                    {
                        // A start time mismatch means the PID now belongs to another process,
                        // which is left alone; a gone process throws and is skipped.
                        if (p.StartTime.ToFileTimeUtc() != inicio)
                        {
                            continue;
                        }
                        // Only defined classes are restored, and RealTime never is.
                        if (Enum.IsDefined(typeof(ProcessPriorityClass), classe)
                            && classe != (int)ProcessPriorityClass.RealTime)
                        {
                            p.PriorityClass = (ProcessPriorityClass)classe;
                        }
                        // 0 marks an entry whose affinity was not changed.
                        if (aff > 0)
                        {
                            p.ProcessorAffinity = new IntPtr(aff);
                        }
                    }
                }
                catch { }
            }
        }
        var falhasServ = new List<string>();
        if (servicos != null)
        {
            foreach (string s in servicos)
            {
                // falhasServ also dedupes failures, so a service listed twice is not retried after
                // it failed once.
                if (!SERVICOS_PAUSAVEIS.Contains(s) || falhasServ.Contains(s))
                {
                    continue;
                }
                try
                {
                    using (var sc = new ServiceController(s))
                    {
                        // A stop still in progress is awaited up to 15 s so Start is not called on
                        // a stopping service.
                        if (sc.Status == ServiceControllerStatus.StopPending)
                        {
                            try
                            {
                                sc.WaitForStatus(
                                    ServiceControllerStatus.Stopped,
                                    TimeSpan.FromSeconds(15));
                            }
                            catch { }
                        }
                        sc.Refresh();
                        // A disabled service is not started and does not count as a failure.
                        if (sc.StartType == ServiceStartMode.Disabled)
                        {
                            continue;
                        }
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                        }
                        try
                        {
                            sc.WaitForStatus(
                                ServiceControllerStatus.Running,
                                TimeSpan.FromSeconds(15));
                        }
                        catch { }
                        sc.Refresh();
                        // StartPending counts as success; any other state keeps the service in the
                        // journal.
                        if (sc.Status != ServiceControllerStatus.Running
                            && sc.Status != ServiceControllerStatus.StartPending)
                        {
                            falhasServ.Add(s);
                        }
                    }
                }
                catch
                {
                    falhasServ.Add(s);
                }
            }
        }
        // Process entries are dropped even if some were not restored; service entries stay only
        // for failures, so the next replay retries them.
        ApagarValorJogo("Processos");
        if (falhasServ.Count == 0)
        {
            ApagarValorJogo("Servicos");
            return;
        }
        try
        {
            using (var k = Registry.LocalMachine.CreateSubKey(CHAVE_JOGO))
            {
                // Rewrites Servicos with only the failed names.
                k.SetValue("Servicos", falhasServ.ToArray(), RegistryValueKind.MultiString);
            }
        }
        catch { }
    }

    private static void Anotar(string valor, string item)
    {
        // Appends by read, add and write of a multi-string value; exceptions reach the caller,
        // which in Subir prevents the change.
        using (var k = Registry.LocalMachine.CreateSubKey(CHAVE_JOGO))
        {
            var lista = new List<string>(k.GetValue(valor) as string[] ?? new string[0]);
            lista.Add(item);
            k.SetValue(valor, lista.ToArray(), RegistryValueKind.MultiString);
        }
    }

    private static void GravarValorJogo(string nome, int v)
    {
        try
        {
            using (var k = Registry.LocalMachine.CreateSubKey(CHAVE_JOGO))
            {
                // Stored as DWord, which PidDoJogo reads back as int.
                k.SetValue(nome, v, RegistryValueKind.DWord);
            }
        }
        catch { }
    }

    private static void ApagarValorJogo(string nome)
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(CHAVE_JOGO, true))
            {
                if (k != null)
                {
                    // A missing value is not an error here.
                    k.DeleteValue(nome, false);
                }
            }
        }
        catch { }
    }

    private static int PidDoJogo()
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(CHAVE_JOGO))
            {
                if (k == null)
                {
                    return 0;
                }
                object pidV = k.GetValue("Pid");
                object inicioV = k.GetValue("PidInicio");
                // DWord reads back as int and QWord as long; any other type means no usable
                // record.
                if (!(pidV is int) || !(inicioV is long))
                {
                    return 0;
                }
                int pid = (int)pidV;
                using (var p = Process.GetProcessById(pid))
                {
                    // The PID is returned only if it still runs under the name alvetro-timer with
                    // the recorded start time; otherwise 0.
                    if (!string.Equals(p.ProcessName, "alvetro-timer", StringComparison.OrdinalIgnoreCase)
                        || p.StartTime.ToFileTimeUtc() != (long)inicioV)
                    {
                        return 0;
                    }
                    return pid;
                }
            }
        }
        catch
        {
            return 0;
        }
    }

    private static int DesfazerJogo()
    {
        int outro = PidDoJogo();
        // Never kills itself; the keeper is stopped before the replay so it cannot add entries
        // afterward.
        if (outro != 0 && outro != Process.GetCurrentProcess().Id)
        {
            try
            {
                using (var p = Process.GetProcessById(outro))
                {
                    p.Kill();
                    p.WaitForExit(INTERVALO_MS);
                }
            }
            catch { }
        }
        DesfazerDiario();
        ApagarValorJogo("Pid");
        ApagarValorJogo("PidInicio");
        return 0;
    }

    private static int RepararJogo()
    {
        try
        {
            // If the game mutex exists a keeper is running and owns the journal, so nothing is
            // done; OpenExisting throws when it does not exist, and the journal is replayed.
            using (Mutex.OpenExisting(MUTEX_JOGO))
            {
                return 0;
            }
        }
        catch { }
        DesfazerDiario();
        return 0;
    }

    private static CfgJogo LerCfgJogo(string arq)
    {
        string[] linhas;
        try
        {
            linhas = File.ReadAllLines(arq, Encoding.UTF8);
        }
        catch
        {
            return null;
        }
        CfgJogo c = new CfgJogo();
        foreach (string bruta in linhas)
        {
            string l = bruta.Trim();
            int igual = l.IndexOf('=');
            if (l.Length == 0 || l[0] == '#' || igual <= 0)
            {
                continue;
            }
            string chave = l.Substring(0, igual);
            string valor = l.Substring(igual + 1);
            try
            {
                switch (chave)
                {
                    case "ate": c.Ate = long.Parse(valor); break;
                    case "resolucao": c.Resolucao = uint.Parse(valor); break;
                    // Compared with NomeDe output, so entries need the .exe suffix.
                    case "jogo": c.Jogos.Add(valor); break;
                    case "baixar":
                        // Allowlist filtering happens at parse time; other names are dropped
                        // silently.
                        if (BAIXAR_PERMITIDOS.Contains(valor))
                        {
                            c.Baixar.Add(valor);
                        }
                        break;
                    case "servico":
                        if (SERVICOS_PAUSAVEIS.Contains(valor))
                        {
                            c.Servicos.Add(valor);
                        }
                        break;
                    case "prioridade": c.Prioridade = valor == "1"; break;
                    case "afinidade": c.Afinidade = valor == "1"; break;
                    case "timer": c.Timer = valor == "1"; break;
                    case "auto": c.Auto = valor == "1"; break;
                    // Detection rules go into Vistos; exe and sempre keys are not read here.
                    case "dir": c.Vistos.Dirs.Add(valor.ToLowerInvariant()); break;
                    case "nome": c.Vistos.Nomes.Add(NovaRegex(valor)); break;
                    case "ignorar": c.Vistos.Ignorar.Add(NovaRegex(valor)); break;
                }
            }
            catch { }
        }
        // Status file beside the config, distinct from the timer keeper's.
        c.Status = CaminhoStatus(arq, "modo-jogo-status.json");
        if (c.Ate <= 0)
        {
            return null;
        }
        return c;
    }

    private static void GravarStatusJogo(string arq, string estado, string jogo, DateTime desde,
        CfgJogo cfg, int baixados, List<string> pausados, List<string> falhas, List<string> vistos)
    {
        if (string.IsNullOrEmpty(arq))
        {
            return;
        }
        StringBuilder sb = new StringBuilder("{");
        sb.Append("\"estado\":\"").Append(estado).Append("\",");
        sb.Append("\"jogo\":").Append(jogo == null ? "null" : "\"" + Json(jogo) + "\"").Append(",");
        sb.Append("\"desde\":").Append(desde == DateTime.MinValue ? "null"
            : "\"" + desde.ToString("o") + "\"").Append(",");
        sb.Append("\"baixados\":").Append(baixados).Append(",");
        sb.Append("\"servicos\":").Append(ListaJson(pausados)).Append(",");
        sb.Append("\"falhas\":").Append(ListaJson(falhas)).Append(",");
        sb.Append("\"vistos\":").Append(ListaJson(vistos)).Append(",");
        // Reports true when the timer option is on and the state is ativo.
        sb.Append("\"timer\":").Append(cfg.Timer && estado == "ativo" ? "true" : "false").Append(",");
        sb.Append("\"pid\":").Append(Process.GetCurrentProcess().Id).Append(",");
        sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\"}");
        EscreverSeguro(arq, sb.ToString());
    }

    private static string ListaJson(List<string> l)
    {
        // An empty list gives []; each item is quoted after Json escaping.
        StringBuilder sb = new StringBuilder("[");
        for (int i = 0; i < l.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append('"').Append(Json(l[i])).Append('"');
        }
        return sb.Append(']').ToString();
    }
}
