/* Stand-in for the native ultrasonic beacon encoder library that ProvisioningRadioAPI's DllImport
 * names; that library ships as a Windows DLL only. This one writes a 16-bit mono PCM WAV at fs Hz:
 * the payload is the PIN's characters padded with zero bytes to packetSize bytes, each bit (most
 * significant first) a 10 ms tone, 18.5 kHz for 0 and 19.5 kHz for 1, at volume percent of full
 * scale, then 100 ms of silence. comMode is not used by this stand-in. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void put32(FILE *f, uint32_t v) { for (int i = 0; i < 4; i++) fputc((v >> (8 * i)) & 0xFF, f); }
static void put16(FILE *f, uint16_t v) { fputc(v & 0xFF, f); fputc(v >> 8, f); }

void CreateBeacon(int fs, float volume, int packetSize, const char *pin, const char *filename, int comMode)
{
    (void)comMode;
    char *path = strdup(filename);
    for (char *c = path; *c; c++)
        if (*c == '\\') *c = '/';
    FILE *f = fopen(path, "wb");
    free(path);
    if (!f) return;

    uint32_t toneSamples = fs / 100, silence = fs / 10;
    uint32_t samples = packetSize * 8 * toneSamples + silence;
    double amplitude = 32767.0 * (volume > 100 ? 100 : volume) / 100;
    fputs("RIFF", f); put32(f, 36 + samples * 2); fputs("WAVEfmt ", f);
    put32(f, 16); put16(f, 1); put16(f, 1); put32(f, fs); put32(f, fs * 2); put16(f, 2); put16(f, 16);
    fputs("data", f); put32(f, samples * 2);

    size_t pinLength = strlen(pin);
    for (int byte = 0; byte < packetSize; byte++)
    {
        unsigned char value = byte < (int)pinLength ? (unsigned char)pin[byte] : 0;
        for (int bit = 7; bit >= 0; bit--)
        {
            double frequency = (value >> bit) & 1 ? 19500.0 : 18500.0;
            for (uint32_t n = 0; n < toneSamples; n++)
                put16(f, (uint16_t)(int16_t)lround(amplitude * sin(2 * M_PI * frequency * n / fs)));
        }
    }
    for (uint32_t n = 0; n < silence; n++) put16(f, 0);
    fclose(f);
}
