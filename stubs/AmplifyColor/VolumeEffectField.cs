// Stand-in for Amplify Color (AmplifyColor): one blended field of a volume effect.
namespace AmplifyColor
{
    public class VolumeEffectField
    {
        public string fieldName;
        public string fieldType;
    }
}
