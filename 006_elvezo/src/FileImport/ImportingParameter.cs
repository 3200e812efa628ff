/*
 * Holds per-file import state: a length, a set of flags that start false, an index count, a
 * description string and a flag about injector playback regions.
 */
namespace elvezo.FileImport;

public class ImportingParameter
{
	public double length;
	public bool isMP3IDv1, isMP3IDv2, isNmix, isIxml, isAxml, isOgg, isBext, isAif, isCUE,
		isSNDM, isWAVId3, isWMA, isMP4, isFLAC, isList;
	public bool isSSND, isFver, isComm, isName, isAuth, isAppl, isAnno, isAifID3;
	public int countAxmlIndexes;
	public string AxmlFullDescription;
	public bool IgnoreInjectorPlaybackRegions;

	public ImportingParameter()
	{
		length = default;
		isMP3IDv1 = isMP3IDv2 = isNmix = isIxml = isAxml = isOgg = isBext = isAif = isSNDM = isWAVId3 = isWMA = isMP4 = isFLAC = isList = isCUE = false;
		isSSND = isFver = isComm = isName = isAuth = isAppl = isAnno = isAifID3 = false;
		countAxmlIndexes = 0;
		// Unlike the other flags, this one starts true, matching the default set in ImportResults.
		IgnoreInjectorPlaybackRegions = true;
		AxmlFullDescription = "";
	}
}
