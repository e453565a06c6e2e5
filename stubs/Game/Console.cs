// Stand-in for the host game's Console (global namespace): the console window, a Terminal that exists once.
// Note: being global, it hides System.Console inside the global namespace; write System.Console there.
public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }
}
