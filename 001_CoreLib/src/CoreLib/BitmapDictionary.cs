/*
 * Plain record pairing a name with an ActionTable and a right-alignment flag.
 */
namespace CoreLib
{
    public class BitmapDictionary
    {
        public string Name;

        public ActionTable Color;

        public bool RightAlign;
    }
}
