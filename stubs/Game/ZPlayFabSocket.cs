// Stand-in for the game's ZPlayFabSocket (game): the crossplay socket type; no connection here uses it.
public class ZPlayFabSocket
{
}
