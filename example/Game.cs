/*
 * Sample code written against the old API, for the updater to rewrite.
 */
using Old.Ns;

class Game
{
    Foo foo = Foo.Create();
    Old.Ns.Canvas canvas;

    int Next() { return 42; }

    void Paint()
    {
        canvas.Draw(1, 2);
        canvas.Draw(3, Next());
    }
}
