/*
 * Holds one subclient id as a public field, with no logic.
 */
namespace CvEntitiesMsg
{
    public class SubClientEntity
    {
        public int subclientId;
    }
}
