/*
 * Groups a length, a set of boolean flags and a count into one mutable object; the constructor
 * sets the length and the count to zero and every flag to false.
 */
namespace ElveZo
{
    public class insertParameters
    {
        public double length;
        public bool isMP3IDv1, isMP3IDv2, isNmix, isSNDM, isIxml, isAxml, isOgg, isBext, isAif, isWAVId3, isWMA, isMP4, isFLAC, isSSND;
        public bool isFver, isComm, isName, isAuth, isAppl, isAnno, isAifID3;
        public int countAxmlIndexes;
        public insertParameters()
        {
            length = 0;
            this.isMP3IDv1 = this.isMP3IDv2 = this.isNmix = this.isIxml = this.isAxml = this.isOgg = this.isBext = this.isAif = this.isSNDM = this.isWAVId3 = this.isWMA = this.isMP4 = this.isFLAC = false;
            this.isSSND = this.isFver = this.isComm = this.isName = this.isAuth = this.isAppl = this.isAnno = this.isAifID3 = false;
            this.countAxmlIndexes = 0;
        }

    }
}
