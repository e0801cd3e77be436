// Заглушка вместо 7z.exe из 7-Zip: его сборка для Windows здесь не запускается, распаковку делает
// 7zz из пакета Debian «7zip». Аргументы передаются ему как есть (каждый снова в кавычках — в путях
// бывают пробелы), вывод и ошибки 7zz идут установщику без изменений, код выхода — код 7zz.
using System.Diagnostics;
using System.Linq;

class SevenZip
{
    static int Main(string[] args)
    {
        var p = Process.Start(new ProcessStartInfo("7zz", string.Join(" ", args.Select(a => "\"" + a + "\"")))
                              { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }
}
