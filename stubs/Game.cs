// Stand-ins for the game's own classes that the plug-in reads; the host sets their instances.
public class StartOfRound {
    public static StartOfRound Instance;
    public UnityEngine.Camera activeCamera;
}

public class HUDManager {
    public static HUDManager Instance;
    public TMPro.TextMeshProUGUI chatText;
}
