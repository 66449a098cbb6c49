using Xunit;

public class TimerTestes
{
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
}
