// Stand-in for the MU client main.exe: writes played.txt, with its arguments, into its working folder.
class Game
{
    static void Main(string[] args) { System.IO.File.WriteAllText("played.txt", string.Join(" ", args)); }
}
