// Plain stand-in for the Windows service manager (System.ServiceProcess), which Mono does not
// give off Windows, with only what alvetro-timer calls. Each service is a file named after it
// in the folder in SCM_SERVICOS, holding its status and start mode as Windows names or numbers,
// e.g. "Running 2" or "Stopped Disabled". A service without a file is unknown.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public enum ServiceStartMode
    {
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string nome;
        private readonly string arquivo;
        private bool lido;
        private ServiceControllerStatus status;
        private ServiceStartMode modo;

        public ServiceController(string name)
        {
            nome = name;
            arquivo = Path.Combine(Environment.GetEnvironmentVariable("SCM_SERVICOS") ?? ".", name);
        }

        // Like Windows, the state is read once and kept until Refresh.
        public ServiceControllerStatus Status
        {
            get
            {
                Ler();
                return status;
            }
        }

        public ServiceStartMode StartType
        {
            get
            {
                Ler();
                return modo;
            }
        }

        public bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        public void Refresh()
        {
            lido = false;
        }

        public void Stop()
        {
            Gravar(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            Gravar(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desejado, TimeSpan tempo)
        {
            DateTime limite = DateTime.UtcNow + tempo;
            while (true)
            {
                Refresh();
                if (Status == desejado)
                {
                    return;
                }
                if (DateTime.UtcNow >= limite)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private void Ler()
        {
            if (lido)
            {
                return;
            }
            if (!File.Exists(arquivo))
            {
                throw new InvalidOperationException("Service " + nome + " was not found on computer '.'.");
            }
            string[] campos = File.ReadAllText(arquivo).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), campos[0], true);
            modo = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), campos[1], true);
            lido = true;
        }

        private void Gravar(ServiceControllerStatus novo)
        {
            Ler();
            File.WriteAllText(arquivo, novo + " " + modo);
            status = novo;
        }
    }
}
