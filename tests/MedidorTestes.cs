/*
 * Runs alvetro-medidor against a sample file named by PDH_AMOSTRAS, where each line holds a
 * counter path, an instance, a status number and a value, and checks the JSON line it answers for
 * each line read from its input. The file is rewritten between requests, so each answer reflects
 * the sample at that moment.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class MedidorTestes
{
    /// <summary>
    /// One empty line in gives one line out; without Flush the request can stay buffered and
    /// ReadLine would block.
    /// </summary>
    private static string Amostra(Process medidor)
    {
        medidor.StandardInput.WriteLine();
        medidor.StandardInput.Flush();
        return medidor.StandardOutput.ReadLine();
    }

    [Fact]
    public void CadaLinhaLidaDaUmaLinhaJsonDaAmostraAtual()
    {
        using (Programas programas = new Programas())
        {
            string amostras = Path.Combine(programas.Pasta, "amostras.txt");
            programas.Ambiente["PDH_AMOSTRAS"] = amostras;
            File.WriteAllText(amostras,
                @"\Processor(_Total)\% Processor Time|_Total|0|12.4
\Processor Information(_Total)\% Processor Performance|_Total|0|87.6
\Memory\Available MBytes||0|8192
\Memory\Cache Bytes||0|2147483648
\PhysicalDisk(_Total)\% Disk Time|_Total|0|3
\PhysicalDisk(_Total)\Disk Read Bytes/sec|_Total|0|1048576
\PhysicalDisk(_Total)\Disk Write Bytes/sec|_Total|0|524288
\Network Interface(*)\Bytes Received/sec|eth0|0|1024
\Network Interface(*)\Bytes Received/sec|eth1|1|2048
\Network Interface(*)\Bytes Sent/sec|eth0|0|3072
\GPU Engine(*)\Utilization Percentage|pid_4_eng_0_engtype_3D|0|45
\GPU Adapter Memory(*)\Dedicated Usage|luid_0|0|1073741824
");
            Process medidor = programas.Iniciar("alvetro-medidor.exe", "");
            // Values are rounded: 12.4 gives cpu 12 and 87.6 gives cpuPerf 88; 2147483648 cache
            // bytes give cacheGb 2 and 1073741824 give vram 1; disk reads of 1048576 and writes of
            // 524288 give 1 and 0.5; received bytes add up over instances, 1024 + 2048 giving netR
            // 3.
            Assert.Equal("{\"cpu\":12,\"cpuPerf\":88,\"availMb\":8192,\"cacheGb\":2,\"disk\":3,\"diskR\":1,"
                + "\"diskW\":0.5,\"netR\":3,\"netS\":3,\"gpu\":45,\"vram\":1}", Amostra(medidor));
            File.WriteAllText(amostras,
                @"\Processor(_Total)\% Processor Time|_Total|0|61.7
\Memory\Cache Bytes||0|3758096384
\Network Interface(*)\Bytes Received/sec|eth0|0|10240
\GPU Engine(*)\Utilization Percentage|pid_4_eng_0_engtype_3D|0|20
\GPU Engine(*)\Utilization Percentage|pid_8_eng_0_engtype_3D|0|35
");
            // Counters missing from the new sample give 0; 3758096384 cache bytes give 3.5, and
            // the two 3D engines add up, 20 + 35 giving gpu 55.
            Assert.Equal("{\"cpu\":62,\"cpuPerf\":0,\"availMb\":0,\"cacheGb\":3.5,\"disk\":0,\"diskR\":0,"
                + "\"diskW\":0,\"netR\":10,\"netS\":0,\"gpu\":55,\"vram\":0}", Amostra(medidor));
            // Closing input ends the answers, and the program exits with code 0.
            medidor.StandardInput.Close();
            Assert.Null(medidor.StandardOutput.ReadLine());
            Assert.True(medidor.WaitForExit(10000));
            Assert.Equal(0, medidor.ExitCode);
        }
    }

    // Invalid instances are left out, the GPU counts only 3D engines, cpu, disk and gpu are held
    // to 0..100 while cpuPerf is not, and counters with no lines give 0.
    [Fact]
    public void RegrasDasInstanciasEDosLimites()
    {
        using (Programas programas = new Programas())
        {
            string amostras = Path.Combine(programas.Pasta, "amostras.txt");
            programas.Ambiente["PDH_AMOSTRAS"] = amostras;
            File.WriteAllText(amostras,
                @"\Processor(_Total)\% Processor Time|_Total|0|150
\Processor Information(_Total)\% Processor Performance|_Total|0|150
\PhysicalDisk(_Total)\% Disk Time|_Total|0|-5
\Network Interface(*)\Bytes Received/sec|eth0|0|1024
\Network Interface(*)\Bytes Received/sec|eth1|2|4096
\Network Interface(*)\Bytes Received/sec|eth2|1|1024
\GPU Engine(*)\Utilization Percentage|pid_4_eng_0_engtype_3D|0|30
\GPU Engine(*)\Utilization Percentage|pid_4_eng_1_engtype_VideoDecode|0|50
\GPU Engine(*)\Utilization Percentage|pid_8_eng_0_ENGTYPE_3d|0|20
\GPU Engine(*)\Utilization Percentage|pid_9_eng_0_engtype_3D|3|40
");
            Process medidor = programas.Iniciar("alvetro-medidor.exe", "");
            // Lines with status 2 or 3 are dropped while 0 and 1 count: netR is 1024 + 1024 =
            // 2048, giving 2, and gpu is 30 + 20 = 50, with the engtype match ignoring case; 150
            // and -5 are held to 100 and 0.
            Assert.Equal("{\"cpu\":100,\"cpuPerf\":150,\"availMb\":0,\"cacheGb\":0,\"disk\":0,\"diskR\":0,"
                + "\"diskW\":0,\"netR\":2,\"netS\":0,\"gpu\":50,\"vram\":0}", Amostra(medidor));
        }
    }
}
