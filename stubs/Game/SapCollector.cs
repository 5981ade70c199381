// Stand-in for the game's SapCollector (game): an extractor that must sit on a given root object.
using UnityEngine;

public class SapCollector : MonoBehaviour
{
    public ZNetView m_mustConnectTo;
}
