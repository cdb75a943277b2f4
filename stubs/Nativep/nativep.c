/*
 * Stand-in for the maker's native library MELVILIA.Nativep.dll, which can't be had here.
 *
 * GetLicenseParamsVp decodes a licence key into the caller's ILicInfo. This stand-in decodes
 * none: it always refuses, so no key passes the licence check and every licence reads as not
 * valid (MeLicServer, FdLicServer and EdiCfg log the refusal code).
 *
 * SendPrepare gives the transport header in the form the receiver reads it back
 * (TTransHd.ParseBlock): each "key=value" line of the header, trimmed, ending with the
 * delimiter the caller passes. The result is a BSTR as the runtime frees it (Marshal.FreeBSTR):
 * UTF-16 text after a 4-byte length in bytes, from malloc.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* The refusal: the key holds no licence this library can read. */
#define LIC_E_NOT_VALID 1

int GetLicenseParamsVp(const char *key, int originalPrices, void *licInfo)
{
	(void)key;
	(void)originalPrices;
	(void)licInfo;
	return LIC_E_NOT_VALID;
}

static size_t wlen(const wchar16 *s)
{
	size_t n = 0;
	if (s)
		while (s[n])
			n++;
	return n;
}

static int is_space(wchar16 c)
{
	return c == ' ' || c == '\t';
}

static wchar16 *alloc_bstr(size_t chars)
{
	uint32_t *p = malloc(sizeof(uint32_t) + (chars + 1) * sizeof(wchar16));
	if (!p)
		return NULL;
	*p = (uint32_t)(chars * sizeof(wchar16));
	return (wchar16 *)(p + 1);
}

/*
 * iOrg is the caller's object that tells the program type (ChkProxy.GetPType); the header
 * already carries PRG_TYPE, so it is not asked here.
 */
wchar16 *SendPrepare(const wchar16 *header, const wchar16 *delim, void *iOrg)
{
	size_t hlen = wlen(header), dlen = wlen(delim), out = 0, i = 0;
	wchar16 *res;
	(void)iOrg;

	/* At most every character starts a line of its own, each followed by the delimiter. */
	res = alloc_bstr(hlen * (dlen + 1));
	if (!res)
		return NULL;
	while (i < hlen)
	{
		size_t b = i, e;
		while (i < hlen && header[i] != '\r' && header[i] != '\n')
			i++;
		e = i;
		while (i < hlen && (header[i] == '\r' || header[i] == '\n'))
			i++;
		while (b < e && is_space(header[b]))
			b++;
		while (e > b && is_space(header[e - 1]))
			e--;
		if (e == b)
			continue;
		memcpy(res + out, header + b, (e - b) * sizeof(wchar16));
		out += e - b;
		memcpy(res + out, delim, dlen * sizeof(wchar16));
		out += dlen;
	}
	res[out] = 0;
	((uint32_t *)res)[-1] = (uint32_t)(out * sizeof(wchar16));
	return res;
}
