// The start: loads StarlightMagic into the stand-in world, then reads one action a line from
// standard input (press KEY, wait SECONDS, aim X Y Z, click TEXT, screen, or a console line).
using Host;

World.Start();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    World.Act(line);
}
