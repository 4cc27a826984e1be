// Stand-in for the maker's native library: defect detection, done for real.
// A detector sums the dark frames and the gray (evenly lit) frames handed to it, pixel by pixel.
// The threshold is read as a fraction of the depth's full scale (255 for 8 bits, 65535 for 16):
// a pixel whose average stands more than threshold x full scale above the mean of all pixels is
// Leaky (dark frames) or Hot (gray frames); one as far below the mean in the gray frames is Cold.
#include "common.h"
#include <cstdio>
#include <cstring>

struct DefectivePixel {
    uint64_t X, Y;
    int32_t Type;            // DefectType: Leaky, Hot, Cold
    char TypeString[150];
};

struct DefectDetection {
    int64_t width, height;
    int depth;               // bits per pixel
    std::vector<double> dark, gray;
    int darkFrames = 0, grayFrames = 0;
};

// The latest result of any detector, per thread.
static thread_local std::vector<DefectivePixel> leaky, hotNCold;

API int32_t CreateDefectDetection(int64_t width, int64_t height, int32_t depth, void** hDefDet)
{
    CHECK_ARG(hDefDet);
    CHECK(width > 0 && height > 0, INVALID_ARGUMENT, "CreateDefectDetection: width and height must be positive");
    CHECK(depth == 8 || depth == 16, INVALID_ARGUMENT, "CreateDefectDetection: unknown pixel depth " + std::to_string(depth));
    DefectDetection* d = new DefectDetection { width, height, depth };
    d->dark.assign(width * height, 0);
    d->gray.assign(width * height, 0);
    *hDefDet = d;
    return OK;
}

static int32_t accumulate(DefectDetection* d, const void* buffer, std::vector<double>& sums, int& frames)
{
    CHECK_ARG(d && buffer);
    for (size_t p = 0; p < sums.size(); p++)
        sums[p] += d->depth == 8 ? ((const uint8_t*)buffer)[p] : ((const uint16_t*)buffer)[p];
    frames++;
    return OK;
}

API int32_t DD_AccumulateDark(DefectDetection* d, const void* buffer) { CHECK_ARG(d); return accumulate(d, buffer, d->dark, d->darkFrames); }
API int32_t DD_AccumulateGray(DefectDetection* d, const void* buffer) { CHECK_ARG(d); return accumulate(d, buffer, d->gray, d->grayFrames); }

API int32_t DD_ResetDark(DefectDetection* d)
{
    CHECK_ARG(d);
    d->dark.assign(d->dark.size(), 0), d->darkFrames = 0;
    return OK;
}

API int32_t DD_ResetGrey(DefectDetection* d)
{
    CHECK_ARG(d);
    d->gray.assign(d->gray.size(), 0), d->grayFrames = 0;
    return OK;
}

static void add(std::vector<DefectivePixel>& found, int64_t p, int64_t width, int32_t type)
{
    static const char* names[] = { "Leaky", "Hot", "Cold" };
    DefectivePixel pixel {};
    pixel.X = (uint64_t)(p % width), pixel.Y = (uint64_t)(p / width), pixel.Type = type;
    snprintf(pixel.TypeString, sizeof pixel.TypeString, "%s", names[type]);
    found.push_back(pixel);
}

// Scans the averaged frames in row order and keeps at most maxFound pixels.
static void find(DefectDetection* d, const std::vector<double>& sums, int frames, uint64_t maxFound, float threshold, bool cold, std::vector<DefectivePixel>& found)
{
    found.clear();
    double mean = 0;
    for (double s : sums)
        mean += s / frames;
    mean /= sums.size();
    double limit = threshold * ((1 << d->depth) - 1);
    for (size_t p = 0; p < sums.size() && found.size() < maxFound; p++) {
        double level = sums[p] / frames;
        if (level > mean + limit)
            add(found, p, d->width, cold ? 1 : 0);
        else if (cold && level < mean - limit)
            add(found, p, d->width, 2);
    }
}

API int32_t DD_FindLeaky(DefectDetection* d, uint64_t maxFound, float threshold)
{
    CHECK_ARG(d);
    CHECK(d->darkFrames > 0, LOGICAL, "DD_FindLeaky: no dark frames were accumulated");
    find(d, d->dark, d->darkFrames, maxFound, threshold, false, leaky);
    return OK;
}

API int32_t DD_FindHotNCold(DefectDetection* d, uint64_t maxFound, float threshold)
{
    CHECK_ARG(d);
    CHECK(d->grayFrames > 0, LOGICAL, "DD_FindHotNCold: no gray frames were accumulated");
    find(d, d->gray, d->grayFrames, maxFound, threshold, true, hotNCold);
    return OK;
}

API int32_t DD_GetLeakyCount(int64_t* count) { CHECK_ARG(count); *count = (int64_t)leaky.size(); return OK; }
API int32_t DD_GetHotNColdCount(int64_t* count) { CHECK_ARG(count); *count = (int64_t)hotNCold.size(); return OK; }
API int32_t DD_GetLeakyByIndex(int64_t index, DefectivePixel* pixel) { return fromList(leaky, index, pixel, "DD_GetLeakyByIndex"); }
API int32_t DD_GetHotNColdByIndex(int64_t index, DefectivePixel* pixel) { return fromList(hotNCold, index, pixel, "DD_GetHotNColdByIndex"); }

API int32_t DD_Dispose(DefectDetection* d)
{
    CHECK_ARG(d);
    delete d;
    return OK;
}
