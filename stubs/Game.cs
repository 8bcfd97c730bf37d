// Stand-in for the game's own classes that the plug-in reads, in the global namespace as the
// game has them. Plain: their states are fields that the host sets.
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool dead;

    public bool IsDead()
    {
        return dead;
    }
}

public class EnvMan
{
    public static EnvMan instance;
    public string m_forceEnv = "";
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
}

public class Destructible : MonoBehaviour
{
}

public class Console
{
    public static bool visible;

    public static bool IsVisible()
    {
        return visible;
    }
}

public class Menu
{
    public static bool visible;

    public static bool IsVisible()
    {
        return visible;
    }
}

public class Chat
{
    public static Chat instance;
    public bool focus;

    public bool HasFocus()
    {
        return focus;
    }
}
