/* Stand-in for cabinet.dll, the Windows Compression API: the six calls that src/Lzms.cs imports,
 * handing on to LZMS in wimlib. Algorithm 5 (LZMS) is the only one; any other id fails to create.
 * wimlib sizes its (de)compressor to the block, so one is made for each call. */
#include <errno.h>
#include <stdlib.h>
#include <wimlib.h>

#define COMPRESS_ALGORITHM_LZMS 5

static int Create(unsigned alg, void **handle)
{
    if (alg != COMPRESS_ALGORITHM_LZMS) { errno = EINVAL; return 0; }
    *handle = malloc(1);
    return *handle != NULL;
}

int CreateCompressor(unsigned alg, void *routines, void **handle) { return Create(alg, handle); }
int CreateDecompressor(unsigned alg, void *routines, void **handle) { return Create(alg, handle); }
int CloseCompressor(void *handle) { free(handle); return 1; }
int CloseDecompressor(void *handle) { free(handle); return 1; }

int Compress(void *handle, const void *src, size_t srcLen, void *dst, size_t dstLen, size_t *outLen)
{
    struct wimlib_compressor *c;
    if (wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, srcLen, 0, &c)) { errno = EINVAL; return 0; }
    *outLen = wimlib_compress(src, srcLen, dst, dstLen, c);
    wimlib_free_compressor(c);
    if (*outLen == 0) errno = ENOBUFS;
    return *outLen != 0;
}

int Decompress(void *handle, const void *src, size_t srcLen, void *dst, size_t dstLen, size_t *outLen)
{
    struct wimlib_decompressor *d;
    int failed;
    if (wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, dstLen, &d)) { errno = EINVAL; return 0; }
    failed = wimlib_decompress(src, srcLen, dst, dstLen, d);
    wimlib_free_decompressor(d);
    if (failed) { errno = EINVAL; return 0; }
    *outLen = dstLen;
    return 1;
}
