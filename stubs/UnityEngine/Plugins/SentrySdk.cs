// Stand-in for the project's modified sentry-unity-lite SentrySdk component (global namespace): keeps its settings, reports nothing.
using UnityEngine;

public class SentrySdk : MonoBehaviour
{
    public string Dsn;
    public string UserId;
    public string UserEmail;
    public string UserUsername;
    public string WorldId;
    public bool IsEditor;
}
