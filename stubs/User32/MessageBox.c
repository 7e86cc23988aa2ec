/*
 * Stand-in for Windows' MessageBox from User32.dll, for machines without Windows. It shows the
 * box on the console instead: the caption, then the text, and answers as if OK was pressed.
 * The strings come as UTF-16 (CharSet.Unicode) and are printed as UTF-8, one
 * unit at a time.
 */
#include <stdint.h>
#include <stdio.h>

#define IDOK 1

static void print_utf16(const uint16_t *s)
{
    for (; s && *s; ++s)
    {
        unsigned c = *s;
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    putchar('\n');
}

int MessageBox(void *hWnd, const uint16_t *text, const uint16_t *caption, int type)
{
    print_utf16(caption);
    print_utf16(text);
    fflush(stdout);
    return IDOK;
}
