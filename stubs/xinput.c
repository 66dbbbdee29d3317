/* Stand-in for the XInput device library (xinput1_4.dll, XInputGetState only) that the launcher's
 * GamepadInput polls. Not a driver: it reports one pad, in slot 0, whose state it reads from the
 * text file that the environment variable RB2_XINPUT_PAD names, on every call. Slots 1-3 are
 * always empty, and so is slot 0 while the variable is unset or the file is missing (an unplugged
 * pad). The file holds the held buttons, separated by spaces or new lines:
 *   A B X Y LB RB LT RT LS RS START BACK UP DOWN LEFT RIGHT   (any case)
 * and, optionally, analog values: lt=0..255 rt=0..255 lx= ly= rx= ry=-32768..32767
 * e.g. `echo A > /tmp/pad` presses A, `: > /tmp/pad` releases everything.
 * Build it under the name .NET's library probing tries for "xinput1_4.dll" on Linux, and put that
 * folder on LD_LIBRARY_PATH (or build it next to the launcher):
 *   mkdir -p PADLIB && gcc -O2 -shared -fPIC -o PADLIB/xinput1_4.dll.so stubs/xinput.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

typedef struct {
    uint16_t Buttons;
    uint8_t LeftTrigger, RightTrigger;
    int16_t ThumbLX, ThumbLY, ThumbRX, ThumbRY;
} Gamepad;

typedef struct {
    uint32_t PacketNumber;
    Gamepad Gamepad;
} State;

#define ERROR_SUCCESS 0u
#define ERROR_DEVICE_NOT_CONNECTED 1167u

static const struct { const char *name; uint16_t bit; } buttons[] = {
    { "UP", 0x0001 }, { "DOWN", 0x0002 }, { "LEFT", 0x0004 }, { "RIGHT", 0x0008 },
    { "START", 0x0010 }, { "BACK", 0x0020 }, { "LS", 0x0040 }, { "RS", 0x0080 },
    { "LB", 0x0100 }, { "RB", 0x0200 },
    { "A", 0x1000 }, { "B", 0x2000 }, { "X", 0x4000 }, { "Y", 0x8000 },
};

static Gamepad last;
static uint32_t packet;

static int16_t axis(const char *text)
{
    long value = strtol(text, NULL, 10);
    return (int16_t)(value < -32768 ? -32768 : value > 32767 ? 32767 : value);
}

static uint8_t trigger(const char *text)
{
    long value = strtol(text, NULL, 10);
    return (uint8_t)(value < 0 ? 0 : value > 255 ? 255 : value);
}

uint32_t XInputGetState(uint32_t user, State *state)
{
    const char *path = getenv("RB2_XINPUT_PAD");
    FILE *file;
    Gamepad pad;
    char word[64];

    if (user != 0 || !path || !(file = fopen(path, "r")))
        return ERROR_DEVICE_NOT_CONNECTED;
    memset(&pad, 0, sizeof pad);
    while (fscanf(file, "%63s", word) == 1) {
        if (!strncasecmp(word, "lt=", 3)) pad.LeftTrigger = trigger(word + 3);
        else if (!strncasecmp(word, "rt=", 3)) pad.RightTrigger = trigger(word + 3);
        else if (!strncasecmp(word, "lx=", 3)) pad.ThumbLX = axis(word + 3);
        else if (!strncasecmp(word, "ly=", 3)) pad.ThumbLY = axis(word + 3);
        else if (!strncasecmp(word, "rx=", 3)) pad.ThumbRX = axis(word + 3);
        else if (!strncasecmp(word, "ry=", 3)) pad.ThumbRY = axis(word + 3);
        /* The triggers are analog on a real pad: LT and RT alone mean fully pressed. */
        else if (!strcasecmp(word, "LT")) pad.LeftTrigger = 255;
        else if (!strcasecmp(word, "RT")) pad.RightTrigger = 255;
        else
            for (size_t i = 0; i < sizeof buttons / sizeof buttons[0]; i++)
                if (!strcasecmp(word, buttons[i].name)) pad.Buttons |= buttons[i].bit;
    }
    fclose(file);
    /* Like the real library, the packet number only moves when the state changed. */
    if (memcmp(&pad, &last, sizeof pad) != 0) { last = pad; packet++; }
    state->PacketNumber = packet;
    state->Gamepad = pad;
    return ERROR_SUCCESS;
}
