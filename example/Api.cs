// The API that Game.cs is updated against: Foo moved from Old.Ns to New.Ns, and Draw lost its second argument.
namespace Old.Ns
{
    public class Keep { }
}

namespace New.Ns
{
    public class Foo
    {
        public static Foo Create() { return new Foo(); }
    }

    public class Canvas
    {
        public void Draw(int x, int y) { }
        public void Draw(int x) { }
    }
}
