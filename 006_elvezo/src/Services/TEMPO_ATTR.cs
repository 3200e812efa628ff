/*
 * Tempo, pitch and frequency attribute numbers, running on from 65536.
 */
namespace elvezo.Services
{
    public enum TEMPO_ATTR
    {
        BASS_ATTRIB_TEMPO = 65536,
        BASS_ATTRIB_TEMPO_PITCH = 65537,
        BASS_ATTRIB_TEMPO_FREQ = 65538,
    }
}
