// Stand-in for the real installer, packed by ../serve into the update package: it only says that it ran.
class Setup
{
    static int Main()
    {
        System.Console.WriteLine("setup.exe (stand-in installer) ran");
        return 0;
    }
}
