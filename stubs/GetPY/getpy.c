/*
 * Stand-in for the Windows library GetPY.dll: getpy(str, sel) rewrites the UTF-8 string str in place
 * with the upper-case first letter of each character's pinyin (张三 -> ZS). Hanzi are turned into
 * GB2312 with iconv; the level-1 hanzi are ordered by pinyin there, so the letter comes from the code
 * where each initial begins. ASCII letters and digits stay as they are; anything else is dropped.
 * Built as libGetPY.so beside WeiShopClient.exe, where Mono's DllImport of "GetPY.dll" finds it.
 */
#include <ctype.h>
#include <iconv.h>
#include <string.h>

static const unsigned short starts[] = {
    0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
    0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
static const char letters[] = "ABCDEFGHJKLMNOPQRSTWXYZ";

void getpy(char *str, int sel)
{
    char *in = str, *out = str;
    iconv_t cd = iconv_open("GB2312", "UTF-8");
    (void)sel;
    while (*in) {
        unsigned char c = (unsigned char)*in;
        if (c < 0x80) {
            if (isalnum(c))
                *out++ = (char)c;
            in++;
            continue;
        }
        int len = c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : 2;
        char gb[4];
        char *src = in, *dst = gb;
        size_t srcleft = (size_t)len, dstleft = sizeof gb;
        in += len;
        if (cd == (iconv_t)-1 || iconv(cd, &src, &srcleft, &dst, &dstleft) == (size_t)-1 || dst - gb != 2)
            continue;
        unsigned short code = (unsigned short)(((unsigned char)gb[0] << 8) | (unsigned char)gb[1]);
        for (int i = 0; i < (int)strlen(letters); i++) {
            if (code >= starts[i] && code < starts[i + 1]) {
                *out++ = letters[i];
                break;
            }
        }
    }
    *out = '\0';
    if (cd != (iconv_t)-1)
        iconv_close(cd);
}
