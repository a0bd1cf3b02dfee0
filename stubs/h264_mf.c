/*
 * STAND-IN for Windows' Media Foundation H.264 encoder (h264_mf), which Exporter names for the MP4
 * export and which Debian's libavcodec lacks. The start preloads it (LD_PRELOAD): when libmpv asks
 * libavcodec for the encoder "h264_mf", it gets libavcodec's libx264; every other name goes through
 * unchanged. The h264_mf options (rate_control, quality) mean nothing to libx264, which keeps its
 * defaults.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>

const void *avcodec_find_encoder_by_name(const char *name)
{
    static const void *(*real)(const char *);
    if (!real) real = (const void *(*)(const char *))dlsym(RTLD_NEXT, "avcodec_find_encoder_by_name");
    if (name && strcmp(name, "h264_mf") == 0) name = "libx264";
    return real ? real(name) : NULL;
}
