/*
 * Declares the settings a cube takes and the interface for changing them, resetting the puzzle and
 * switching redraw.
 */
namespace Magic120Cell
{
    public enum CubeParameter
    {
        CP_DistFactor, CP_DistFactor4, CP_Flash, CP_TransitionSpeed,
        CP_Colours, CP_ShowDiagnostic, CP_ShowOuterFace, CP_AutoRotate
    }

    public interface ICube
    {
        void SetParameter(CubeParameter param, int value);
        void Reset();
        bool EnableRedraw { get; set; }
    }
}
