// Medidor nativo: consulta os contadores de desempenho do Windows
// (API PDH, pdh.dll) e emite JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Samples a fixed set of Windows performance counters through PDH and writes one JSON line for
/// each line read from standard input. Main opens one shared query, registers each counter under a
/// short key via Adicionar, and primes it with one collection. Each later input line triggers
/// another collection, after which Soma reads each key's values and Main scales, rounds and clamps
/// them into fields. A counter that failed to register reads as 0.
/// </summary>
internal static class AlvetroMedidor {
    private const uint PDH_FMT_DOUBLE = 0x200;
    private const uint PDH_FMT_NOCAP100 = 0x8000;
    /// <summary>
    /// Returned by the sizing call in Soma when no buffer is given; tam then holds the needed byte
    /// count.
    /// </summary>
    private const uint PDH_MORE_DATA = 0x800007D2;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string src, IntPtr user, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufSize, out uint count, IntPtr buf);

    private static IntPtr consulta;
    /// <summary>
    /// Holds only counters PDH accepted; a missing key makes Soma return 0, so that JSON field
    /// reports 0.
    /// </summary>
    private static readonly Dictionary<string, IntPtr> contadores = new Dictionary<string, IntPtr>();

    /// <summary>
    /// Matches the entries PDH writes into the formatted array (name pointer, status, value), so
    /// PtrToStructure can read them at a stride of Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Item {
        public IntPtr nome;
        public uint status;
        public double valor;
    }

    /// <summary>
    /// A nonzero return leaves the key unregistered rather than stopping the program.
    /// </summary>
    private static void Adicionar(string chave, string caminho) {
        IntPtr c;
        if (PdhAddEnglishCounter(consulta, caminho, IntPtr.Zero, out c) == 0) contadores[chave] = c;
    }

    // soma dos valores formatados de um contador (para plural, a soma de todas as instancias validas)
    private static double Soma(string chave, string soInstanciaCom = null) {
        IntPtr c;
        if (!contadores.TryGetValue(chave, out c)) return 0;
        uint tam = 0, n;
        // The first call passes no buffer and size 0 so PDH reports the size; any other result, or
        // a zero size, yields 0.
        uint ret = PdhGetFormattedCounterArray(c, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref tam, out n, IntPtr.Zero);
        if (ret != PDH_MORE_DATA || tam == 0) return 0;
        IntPtr buf = Marshal.AllocHGlobal((int)tam);
        try {
            if (PdhGetFormattedCounterArray(c, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref tam, out n, buf) != 0) return 0;
            double soma = 0;
            int tamanhoItem = Marshal.SizeOf(typeof(Item));
            for (int i = 0; i < n; i++) {
                // Item i starts at buf + i * tamanhoItem, computed in 64-bit arithmetic.
                Item it = (Item)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * tamanhoItem), typeof(Item));
                if (it.status != 0 && it.status != 1) continue; // apenas dados validos
                // With a filter, only instances whose name contains the text, in any case, count
                // toward the sum.
                if (soInstanciaCom != null) {
                    string nome = Marshal.PtrToStringUni(it.nome) ?? "";
                    if (nome.IndexOf(soInstanciaCom, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                soma += it.valor;
            }
            return soma;
        } finally {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// One decimal with a dot separator regardless of locale, e.g. 2.345 becomes "2.3".
    /// </summary>
    private static string N(double v) { return Math.Round(v, 1).ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Rounds, then clamps to 0..100; values are uncapped and summed, so a GPU total of 123.6
    /// becomes 100.
    /// </summary>
    private static double Teto(double v) { return Math.Max(0, Math.Min(100, Math.Round(v))); }

    private static int Main() {
        // Exit code 1 with no output when the query cannot be opened.
        if (PdhOpenQuery(null, IntPtr.Zero, out consulta) != 0) return 1;
        Adicionar("cpu", @"\Processor(_Total)\% Processor Time");
        Adicionar("cpuPerf", @"\Processor Information(_Total)\% Processor Performance");
        Adicionar("livre", @"\Memory\Available MBytes");
        Adicionar("cache", @"\Memory\Cache Bytes");
        Adicionar("disco", @"\PhysicalDisk(_Total)\% Disk Time");
        Adicionar("discoL", @"\PhysicalDisk(_Total)\Disk Read Bytes/sec");
        Adicionar("discoE", @"\PhysicalDisk(_Total)\Disk Write Bytes/sec");
        Adicionar("redeR", @"\Network Interface(*)\Bytes Received/sec");
        Adicionar("redeE", @"\Network Interface(*)\Bytes Sent/sec");
        Adicionar("gpu", @"\GPU Engine(*)\Utilization Percentage");
        Adicionar("vram", @"\GPU Adapter Memory(*)\Dedicated Usage");
        PdhCollectQueryData(consulta); // primeira rodada descarta os contadores de taxa
        StringBuilder sb = new StringBuilder();
        string linha;
        while ((linha = Console.In.ReadLine()) != null) {
            // Rate counters cover the interval since the previous collection, so the pace of input
            // lines sets the sampling window.
            PdhCollectQueryData(consulta);
            sb.Clear();
            sb.Append("{\"cpu\":").Append(Teto(Soma("cpu")));
            sb.Append(",\"cpuPerf\":").Append(Math.Round(Soma("cpuPerf")));
            sb.Append(",\"availMb\":").Append((long)Soma("livre"));
            // Bytes to GiB, e.g. 2147483648 / 1073741824 = 2, printed "2".
            sb.Append(",\"cacheGb\":").Append(N(Soma("cache") / (1024.0 * 1024 * 1024)));
            sb.Append(",\"disk\":").Append(Teto(Soma("disco")));
            sb.Append(",\"diskR\":").Append(N(Soma("discoL") / (1024.0 * 1024)));
            sb.Append(",\"diskW\":").Append(N(Soma("discoE") / (1024.0 * 1024)));
            sb.Append(",\"netR\":").Append(Math.Round(Soma("redeR") / 1024));
            sb.Append(",\"netS\":").Append(Math.Round(Soma("redeE") / 1024));
            sb.Append(",\"gpu\":").Append(Teto(Soma("gpu", "engtype_3D")));
            sb.Append(",\"vram\":").Append(N(Soma("vram") / (1024.0 * 1024 * 1024)));
            sb.Append('}');
            Console.Out.WriteLine(sb.ToString());
            // Flushed per line so a reader on a pipe gets each sample at once; end of input exits
            // with 0.
            Console.Out.Flush();
        }
        return 0;
    }
}
