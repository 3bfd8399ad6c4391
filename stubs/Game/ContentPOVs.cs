// Stand-in for the camera-owner mod (ContentPOVs): the camera item entry that names its owner.
namespace ContentPOVs
{
    public sealed class POVCamera : ItemDataEntry { public string plrID = ""; }
}
