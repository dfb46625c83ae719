// Stand-in for the game engine's URP film grain pattern (UnityEngine.Rendering.Universal.FilmGrainLookup), written from this project's calls.
namespace UnityEngine.Rendering.Universal
{
    public enum FilmGrainLookup
    {
        Medium3 = 4
    }
}
