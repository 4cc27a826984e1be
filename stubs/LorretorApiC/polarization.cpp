// Stand-in for the maker's native library: polarization, done for real.
//
// Layout of a polarized raw image. Mono8 and Mono16: every 2x2 cell holds the four polarizer
// angles, row 0: 0 and 45 degrees, row 1: 135 and 90 degrees. BayerRG8 and BayerRG16: every 4x4
// cell holds four 2x2 colour blocks in the RG/GB order (red top left, green top right and bottom
// left, blue bottom right), each block with the same 2x2 angle layout.
//
// Components keep the raw format: Subsampling takes each cell's pixel (half size; from a Bayer
// image that is again a BayerRG image), Bilinear interpolates between the cells (full size). The
// colour components are mono images of the raw depth, a quarter or the whole raw size.
// Stokes: S0 = (I0 + I45 + I90 + I135) / 2 as Mono32, S1 = I0 - I90 and S2 = I45 - I135 as Float32,
// all holding one float per pixel. AoLP = atan2(S2, S1) / 2 in radians, DoLP = sqrt(S1² + S2²) / S0
// from 0 to 1, both Float32.
#include "common.h"
#include <algorithm>
#include <cmath>
#include <cstring>

struct PolarComponentsPtr { Image* P0; Image* P45; Image* P90; Image* P135; };
struct PolarComponentsColorPtr { PolarComponentsPtr Red, Green, Blue; };
struct StokesVectorsPtr { Image* S0; Image* S1; Image* S2; };

enum { SUBSAMPLING, BILINEAR };
static const int angleX[4] = { 0, 1, 1, 0 }, angleY[4] = { 0, 0, 1, 1 };   // P0, P45, P90, P135

static bool isBayer(uint32_t f) { return f == BayerRG8 || f == BayerRG16; }
static bool isRaw(uint32_t f) { return f == Mono8 || f == Mono16 || isBayer(f); }

static std::vector<float> values(const Image* image)
{
    std::vector<float> v(image->width * image->height);
    for (size_t p = 0; p < v.size(); p++)
        switch (bytesPerPixel(image->format)) {
        case 1: v[p] = image->data[p]; break;
        case 2: v[p] = ((const uint16_t*)image->data)[p]; break;
        default: v[p] = ((const float*)image->data)[p];
        }
    return v;
}

static Image* image(int64_t width, int64_t height, uint32_t format, const std::vector<float>& v)
{
    Image* image = newImage(width, height, format);
    for (size_t p = 0; p < v.size(); p++)
        switch (bytesPerPixel(format)) {
        case 1: image->data[p] = (uint8_t)std::clamp(std::lround(v[p]), 0l, 255l); break;
        case 2: ((uint16_t*)image->data)[p] = (uint16_t)std::clamp(std::lround(v[p]), 0l, 65535l); break;
        default: ((float*)image->data)[p] = v[p];
        }
    return image;
}

// Bilinear value at raw pixel (x, y) of the grid raw(x0 + period * m, y0 + period * n).
static float sample(const std::vector<float>& v, int64_t w, int64_t h, int x0, int y0, int period, int64_t x, int64_t y)
{
    int64_t columns = w / period, rows = h / period;
    double u = std::clamp((x - x0) / (double)period, 0.0, (double)(columns - 1));
    double t = std::clamp((y - y0) / (double)period, 0.0, (double)(rows - 1));
    int64_t m0 = (int64_t)u, n0 = (int64_t)t, m1 = std::min(m0 + 1, columns - 1), n1 = std::min(n0 + 1, rows - 1);
    double fu = u - m0, ft = t - n0;
    auto at = [&](int64_t m, int64_t n) { return v[(y0 + period * n) * w + x0 + period * m]; };
    return (float)((1 - fu) * (1 - ft) * at(m0, n0) + fu * (1 - ft) * at(m1, n0) + (1 - fu) * ft * at(m0, n1) + fu * ft * at(m1, n1));
}

static int32_t checkRaw(const Image* raw, int32_t algorithm, bool colour)
{
    CHECK_ARG(raw);
    CHECK(colour ? isBayer(raw->format) : isRaw(raw->format), INVALID_ARGUMENT, "Polarization: pixel format " + std::to_string(raw->format) + " is not a polarized raw format this call takes");
    int cell = isBayer(raw->format) ? 4 : 2;
    CHECK(raw->width % cell == 0 && raw->height % cell == 0, INVALID_ARGUMENT, "Polarization: the raw size must be whole " + std::to_string(cell) + "x" + std::to_string(cell) + " cells");
    CHECK(algorithm == SUBSAMPLING || algorithm == BILINEAR, INVALID_ARGUMENT, "Polarization: unknown demosaicing algorithm " + std::to_string(algorithm));
    return OK;
}

static Image* component(const Image* raw, int angle, int32_t algorithm)
{
    std::vector<float> v = values(raw), out;
    int64_t w = raw->width, h = raw->height;
    int dx = angleX[angle], dy = angleY[angle];
    if (algorithm == SUBSAMPLING) {
        for (int64_t j = 0; j < h / 2; j++)
            for (int64_t i = 0; i < w / 2; i++)
                out.push_back(v[(2 * j + dy) * w + 2 * i + dx]);
        return image(w / 2, h / 2, raw->format, out);
    }
    for (int64_t y = 0; y < h; y++)
        for (int64_t x = 0; x < w; x++)
            out.push_back(isBayer(raw->format) ? sample(v, w, h, 2 * (x % 2) + dx, 2 * (y % 2) + dy, 4, x, y) : sample(v, w, h, dx, dy, 2, x, y));
    return image(w, h, raw->format, out);
}

// One angle of one colour (0 red, 1 green, 2 blue) of a Bayer raw image; green is the mean of its
// two blocks.
static Image* colourComponent(const Image* raw, int colour, int angle, int32_t algorithm)
{
    static const std::vector<std::pair<int, int>> blocks[3] = { { { 0, 0 } }, { { 1, 0 }, { 0, 1 } }, { { 1, 1 } } };
    std::vector<float> v = values(raw), out;
    int64_t w = raw->width, h = raw->height, step = algorithm == SUBSAMPLING ? 4 : 1;
    for (int64_t y = 0; y < h; y += step)
        for (int64_t x = 0; x < w; x += step) {
            float sum = 0;
            for (auto b : blocks[colour]) {
                int x0 = 2 * b.first + angleX[angle], y0 = 2 * b.second + angleY[angle];
                sum += algorithm == SUBSAMPLING ? v[(y + y0) * w + x + x0] : sample(v, w, h, x0, y0, 4, x, y);
            }
            out.push_back(sum / blocks[colour].size());
        }
    return image(w / step, h / step, raw->format == BayerRG8 ? Mono8 : Mono16, out);
}

static PolarComponentsPtr components(const Image* raw, int32_t algorithm)
{
    return { component(raw, 0, algorithm), component(raw, 1, algorithm), component(raw, 2, algorithm), component(raw, 3, algorithm) };
}

static void dispose(PolarComponentsPtr& c) { delete c.P0, delete c.P45, delete c.P90, delete c.P135; }

enum { S0, S1, S2 };

static int32_t stokes(const PolarComponentsPtr* c, int which, Image** out)
{
    CHECK_ARG(c && c->P0 && c->P45 && c->P90 && c->P135 && out);
    for (const Image* i : { c->P45, c->P90, c->P135 })
        CHECK(i->width == c->P0->width && i->height == c->P0->height && i->format == c->P0->format, INVALID_ARGUMENT, "Stokes: the components differ in size or format");
    CHECK(isRaw(c->P0->format), INVALID_ARGUMENT, "Stokes: pixel format " + std::to_string(c->P0->format) + " is not a component format");
    std::vector<float> i0 = values(c->P0), i45 = values(c->P45), i90 = values(c->P90), i135 = values(c->P135), s(i0.size());
    for (size_t p = 0; p < s.size(); p++)
        s[p] = which == S0 ? (i0[p] + i45[p] + i90[p] + i135[p]) / 2 : which == S1 ? i0[p] - i90[p] : i45[p] - i135[p];
    *out = image(c->P0->width, c->P0->height, which == S0 ? Mono32 : Float32, s);
    return OK;
}

enum { AOLP, DOLP, INTENSITY };

static int32_t fromStokes(const StokesVectorsPtr* s, int what, uint32_t format, Image** out)
{
    CHECK_ARG(s && s->S0 && s->S1 && s->S2 && out);
    for (const Image* i : { s->S0, s->S1, s->S2 })
        CHECK(bytesPerPixel(i->format) == 4 && i->width == s->S0->width && i->height == s->S0->height, INVALID_ARGUMENT, "Polarization: the Stokes vectors must be 32-bit images of one size");
    std::vector<float> s0 = values(s->S0), s1 = values(s->S1), s2 = values(s->S2), r(s0.size());
    for (size_t p = 0; p < r.size(); p++)
        r[p] = what == AOLP ? (float)(0.5 * std::atan2(s2[p], s1[p]))
             : what == DOLP ? (s0[p] > 0 ? std::min(1.0f, std::sqrt(s1[p] * s1[p] + s2[p] * s2[p]) / s0[p]) : 0.0f)
             : s0[p];
    *out = image(s->S0->width, s->S0->height, format, r);
    return OK;
}

API int32_t ExtractPolarComponent(Image* raw, int32_t angle, int32_t algorithm, void** out)
{
    int32_t result = checkRaw(raw, algorithm, false);
    if (result != OK)
        return result;
    CHECK(out && angle >= 0 && angle < 4, INVALID_ARGUMENT, "ExtractPolarComponent: unknown component " + std::to_string(angle));
    *out = component(raw, angle, algorithm);
    return OK;
}

API int32_t ExtractAllPolarComponents(Image* raw, int32_t algorithm, PolarComponentsPtr* out)
{
    int32_t result = checkRaw(raw, algorithm, false);
    if (result != OK)
        return result;
    CHECK_ARG(out);
    *out = components(raw, algorithm);
    return OK;
}

API int32_t ExtractAllPolarComponentsColor(Image* raw, int32_t algorithm, PolarComponentsColorPtr* out)
{
    int32_t result = checkRaw(raw, algorithm, true);
    if (result != OK)
        return result;
    CHECK_ARG(out);
    PolarComponentsPtr* colours[3] = { &out->Red, &out->Green, &out->Blue };
    for (int c = 0; c < 3; c++)
        *colours[c] = { colourComponent(raw, c, 0, algorithm), colourComponent(raw, c, 1, algorithm), colourComponent(raw, c, 2, algorithm), colourComponent(raw, c, 3, algorithm) };
    return OK;
}

API int32_t ComputeStokesS0(PolarComponentsPtr* c, void** out) { return stokes(c, S0, (Image**)out); }
API int32_t ComputeStokesS1(PolarComponentsPtr* c, void** out) { return stokes(c, S1, (Image**)out); }
API int32_t ComputeStokesS2(PolarComponentsPtr* c, void** out) { return stokes(c, S2, (Image**)out); }

API int32_t ComputeAllStokes(PolarComponentsPtr* c, StokesVectorsPtr* out)
{
    CHECK_ARG(out);
    StokesVectorsPtr s {};
    int32_t result = stokes(c, S0, &s.S0);
    if (result != OK)
        return result;
    stokes(c, S1, &s.S1), stokes(c, S2, &s.S2);
    *out = s;
    return OK;
}

API int32_t ComputeAoLP(StokesVectorsPtr* s, void** out) { return fromStokes(s, AOLP, Float32, (Image**)out); }
API int32_t ComputeDoLP(StokesVectorsPtr* s, void** out) { return fromStokes(s, DOLP, Float32, (Image**)out); }

// S0 in the raw image's pixel format, clamped to its range.
API int32_t ComputeIntensity(StokesVectorsPtr* s, uint32_t format, void** out)
{
    CHECK(isRaw(format), INVALID_ARGUMENT, "ComputeIntensity: pixel format " + std::to_string(format) + " is not a polarized raw format");
    return fromStokes(s, INTENSITY, format, (Image**)out);
}

// The four subsampled components as the quadrants of one RGB8 image, in the cell's layout:
// 0 degrees top left, 45 top right, 135 bottom left, 90 bottom right. Bayer components are shown
// in colour, each 2x2 RG/GB cell giving its R, mean G and B.
API int32_t ComputePolarQuadrantsImage(Image* raw, void** out)
{
    int32_t result = checkRaw(raw, SUBSAMPLING, false);
    if (result != OK)
        return result;
    CHECK_ARG(out);
    int64_t w = raw->width, h = raw->height, cw = w / 2, ch = h / 2;
    float scale = bytesPerPixel(raw->format) == 2 ? 1.0f / 257 : 1.0f;
    Image* quadrants = newImage(w, h, RGB8);
    PolarComponentsPtr c = components(raw, SUBSAMPLING);
    Image* placed[4] = { c.P0, c.P45, c.P135, c.P90 };
    for (int q = 0; q < 4; q++) {
        std::vector<float> v = values(placed[q]);
        for (int64_t y = 0; y < ch; y++)
            for (int64_t x = 0; x < cw; x++) {
                uint8_t* rgb = quadrants->data + 3 * ((y + (q / 2) * ch) * w + x + (q % 2) * cw);
                int64_t bx = x & ~1ll, by = y & ~1ll;
                float colour[3] = { v[y * cw + x], v[y * cw + x], v[y * cw + x] };
                if (isBayer(raw->format))
                    colour[0] = v[by * cw + bx], colour[1] = (v[by * cw + bx + 1] + v[(by + 1) * cw + bx]) / 2, colour[2] = v[(by + 1) * cw + bx + 1];
                for (int k = 0; k < 3; k++)
                    rgb[k] = (uint8_t)std::lround(colour[k] * scale);
            }
    }
    dispose(c);
    *out = quadrants;
    return OK;
}

// The raw image's Stokes vectors, through the same steps as the public calls.
static int32_t instant(const Image* raw, int32_t algorithm, int what, void** out)
{
    int32_t result = checkRaw(raw, algorithm, false);
    if (result != OK)
        return result;
    CHECK_ARG(out);
    PolarComponentsPtr c = components(raw, algorithm);
    StokesVectorsPtr s {};
    ComputeAllStokes(&c, &s);
    fromStokes(&s, what, Float32, (Image**)out);
    dispose(c);
    delete s.S0, delete s.S1, delete s.S2;
    return OK;
}

API int32_t InstantComputeAoLP(Image* raw, int32_t algorithm, void** out) { return instant(raw, algorithm, AOLP, out); }
API int32_t InstantComputeDoLP(Image* raw, int32_t algorithm, void** out) { return instant(raw, algorithm, DOLP, out); }
API int32_t InstantComputeIntensity(Image* raw, int32_t algorithm, void** out) { return instant(raw, algorithm, INTENSITY, out); }
