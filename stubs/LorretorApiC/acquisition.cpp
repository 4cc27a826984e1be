// Stand-in for the maker's native library: acquisition from the simulated cameras, device events,
// images, chunk data and pixel format conversion. The frames are simulated: a pattern that depends
// on the pixel's position and the frame id. Conversion is done for real.
#include "common.h"
#include <algorithm>
#include <chrono>
#include <cstring>
#include <thread>

int bytesPerPixel(uint32_t format)
{
    switch (format) {
    case Mono8: case BayerRG8: return 1;
    case Mono16: case BayerRG16: return 2;
    case RGB8: return 3;
    case Mono32: case Float32: return 4;
    }
    return 0;
}

Image* newImage(int64_t width, int64_t height, uint32_t format)
{
    Image* image = new Image();
    image->width = width, image->height = height, image->format = format;
    image->own.assign(image->payloadSize(), 0);
    image->data = image->own.data();
    return image;
}

static int64_t intValue(NodeMap& m, const char* name) { return m.find(name)->i; }

// Chunk data of a frame: its id, its timestamp and the exposure time it was taken with.
static void addChunks(Image* image, const std::string& deviceName, double exposure)
{
    image->chunks.reset(new NodeMap());
    NodeMap& m = *image->chunks;
    m.deviceName = deviceName;
    Node* root = m.add("ChunkData", intfICategory, RO);
    m.add("ChunkFrameID", intfIInteger, RO, root)->i = (int64_t)image->frameId;
    m.add("ChunkTimestamp", intfIInteger, RO, root)->i = (int64_t)image->timestamp;
    Node* e = m.add("ChunkExposureTime", intfIFloat, RO, root);
    e->f = exposure, e->unit = "us", e->notation = fnFixed, e->precision = 2;
    for (auto& n : m.nodes)
        n->imax = INT64_MAX, n->fmax = 1e12;
}

// ---- acquisition ----

API int32_t DEV_StartAcquisitionEx(Device* d, uint64_t bufferCount, uint64_t numFrames)
{
    CHECK_ARG(d);
    CHECK(!d->acquiring, LOGICAL, "DEV_StartAcquisitionEx: acquisition is already started");
    CHECK(bufferCount > 0, INVALID_ARGUMENT, "DEV_StartAcquisitionEx: at least one buffer is needed");
    d->width = intValue(d->remote, "Width"), d->height = intValue(d->remote, "Height");
    d->offsetX = intValue(d->remote, "OffsetX"), d->offsetY = intValue(d->remote, "OffsetY");
    d->format = (uint32_t)intValue(d->remote, "PixelFormat");
    d->chunks = intValue(d->remote, "ChunkModeActive") != 0;
    d->exposure = d->remote.find("ExposureTime")->f;
    d->numFrames = numFrames, d->delivered = 0, d->acquiring = true;
    return OK;
}

API int32_t DEV_StopAcquisition(Device* d)
{
    CHECK_ARG(d);
    CHECK(d->acquiring, LOGICAL, "DEV_StopAcquisition: acquisition is not started");
    d->acquiring = false;
    return OK;
}

API int32_t DEV_GetNextImage(Device* d, int64_t timeout, void** hImage)
{
    CHECK_ARG(d && hImage);
    CHECK(d->acquiring, LOGICAL, "DEV_GetNextImage: acquisition is not started");
    if (d->numFrames > 0 && d->delivered >= d->numFrames) {
        std::this_thread::sleep_for(std::chrono::milliseconds(timeout));
        return fail(TIMEOUT, "DEV_GetNextImage: no frame within " + std::to_string(timeout) + " ms");
    }
    Image* image = newImage(d->width, d->height, d->format);
    image->offsetX = d->offsetX, image->offsetY = d->offsetY;
    image->frameId = ++d->delivered;
    image->timestamp = nowNs() - d->openedAt;
    int channels = d->format == RGB8 ? 3 : 1;
    for (int64_t y = 0; y < d->height; y++)
        for (int64_t x = 0; x < d->width; x++)
            for (int c = 0; c < channels; c++) {
                uint64_t v = (uint64_t)(x + d->offsetX) + 2 * (uint64_t)(y + d->offsetY) + 3 * image->frameId + 85 * c;
                int64_t at = (y * d->width + x) * channels + c;
                if (bytesPerPixel(d->format) == 2)
                    ((uint16_t*)image->data)[at] = (uint16_t)(v * 64);
                else
                    image->data[at] = (uint8_t)v;
            }
    if (d->chunks)
        addChunks(image, d->remote.deviceName, d->exposure);
    *hImage = image;
    if (d->events && d->eventCallback)
        d->eventCallback(d, EVENT_FRAME_DELIVERED, d->eventContext);
    return OK;
}

API int32_t DEV_EnableEvents(Device* d) { CHECK_ARG(d); d->events = true; return OK; }
API int32_t DEV_DisableEvents(Device* d) { CHECK_ARG(d); d->events = false; return OK; }

API int32_t DEV_RegisterEventCallback(Device* d, DeviceEventCallback callback, void* context)
{
    CHECK_ARG(d && callback);
    d->eventCallback = callback, d->eventContext = context;
    return OK;
}

API int32_t DEV_DeregisterEventCallback(Device* d)
{
    CHECK_ARG(d);
    d->eventCallback = nullptr, d->eventContext = nullptr;
    return OK;
}

// ---- images ----

#define IMAGE_GETTER(fn, T, expr) API int32_t fn(Image* image, T* out) { CHECK_ARG(image && out); *out = (expr); return OK; }
IMAGE_GETTER(IMG_GetWidth, int64_t, image->width)
IMAGE_GETTER(IMG_GetHeight, int64_t, image->height)
IMAGE_GETTER(IMG_GetOffsetX, int64_t, image->offsetX)
IMAGE_GETTER(IMG_GetOffsetY, int64_t, image->offsetY)
IMAGE_GETTER(IMG_GetPaddingX, int64_t, image->paddingX)
IMAGE_GETTER(IMG_GetPaddingY, int64_t, image->paddingY)
IMAGE_GETTER(IMG_GetPixelFormat, uint32_t, image->format)
IMAGE_GETTER(IMG_GetFrameID, uint64_t, image->frameId)
IMAGE_GETTER(IMG_GetTimestamp, uint64_t, image->timestamp)
IMAGE_GETTER(IMG_GetPayloadSize, int64_t, image->payloadSize())
IMAGE_GETTER(IMG_IsIncomplete, int32_t, 0)
IMAGE_GETTER(IMG_GetBytesFilled, int64_t, image->payloadSize())
IMAGE_GETTER(IMG_GetData, void*, image->data)
IMAGE_GETTER(IMG_HasChunkData, int32_t, image->chunks != nullptr)

API int32_t IMG_GetChunkNode(Image* image, const char* name, void** hNode)
{
    CHECK_ARG(image && name && hNode);
    *hNode = image->chunks ? image->chunks->find(name) : nullptr;
    return OK;
}

API int32_t CreateImage(void* data, int64_t width, int64_t height, uint32_t format, void** hImage)
{
    CHECK_ARG(data && hImage);
    CHECK(width > 0 && height > 0, INVALID_ARGUMENT, "CreateImage: width and height must be positive");
    CHECK(bytesPerPixel(format) > 0, INVALID_ARGUMENT, "CreateImage: unknown pixel format " + std::to_string(format));
    Image* image = new Image();
    image->width = width, image->height = height, image->format = format;
    image->data = (uint8_t*)data;   // the caller's memory, never freed here
    *hImage = image;
    return OK;
}

static Image* copyOf(const Image* source, uint32_t format)
{
    Image* image = newImage(source->width, source->height, format);
    image->offsetX = source->offsetX, image->offsetY = source->offsetY;
    image->frameId = source->frameId, image->timestamp = source->timestamp;
    return image;
}

API int32_t IMG_Clone(Image* source, void** hClone)
{
    CHECK_ARG(source && hClone);
    Image* image = copyOf(source, source->format);
    memcpy(image->data, source->data, source->payloadSize());
    if (source->chunks)
        addChunks(image, source->chunks->deviceName, source->chunks->find("ChunkExposureTime")->f);
    *hClone = image;
    return OK;
}

// Converts between Mono8, Mono16, RGB8 and from BayerRG8; every other pair is refused.
API int32_t IMG_Convert(Image* source, uint32_t format, void** hImage)
{
    CHECK_ARG(source && hImage);
    uint32_t from = source->format;
    bool mono = from == Mono8 || from == Mono16;
    bool supported = from == format || (mono && (format == Mono8 || format == Mono16 || format == RGB8)) || (from == RGB8 && format == Mono8) || (from == BayerRG8 && format == RGB8);
    CHECK(supported && bytesPerPixel(from) > 0, INVALID_ARGUMENT, "IMG_Convert: cannot convert " + std::to_string(from) + " to " + std::to_string(format));
    Image* image = copyOf(source, format);
    int64_t w = source->width, h = source->height;
    const uint8_t* in8 = source->data;
    const uint16_t* in16 = (const uint16_t*)source->data;
    uint8_t* out8 = image->data;
    uint16_t* out16 = (uint16_t*)image->data;
    if (from == format)
        memcpy(image->data, source->data, source->payloadSize());
    for (int64_t p = 0; from != format && p < w * h; p++) {
        uint16_t v16 = from == Mono16 ? in16[p] : (uint16_t)(in8[p] * 257);   // a mono value, 16 bits
        if (format == Mono16)
            out16[p] = v16;
        else if (format == Mono8 && mono)
            out8[p] = (uint8_t)(v16 >> 8);
        else if (format == Mono8)   // RGB8: ITU-R BT.601 luma
            out8[p] = (uint8_t)((299 * in8[3 * p] + 587 * in8[3 * p + 1] + 114 * in8[3 * p + 2] + 500) / 1000);
        else if (mono)
            out8[3 * p] = out8[3 * p + 1] = out8[3 * p + 2] = (uint8_t)(v16 >> 8);
        else {
            // BayerRG8: every pixel takes the R, mean G and B of the 2x2 RG/GB cell it lies in.
            int64_t x = (p % w) & ~1ll, y = (p / w) & ~1ll;
            int64_t x1 = std::min(x + 1, w - 1), y1 = std::min(y + 1, h - 1);
            out8[3 * p] = in8[y * w + x];
            out8[3 * p + 1] = (uint8_t)((in8[y * w + x1] + in8[y1 * w + x] + 1) / 2);
            out8[3 * p + 2] = in8[y1 * w + x1];
        }
    }
    *hImage = image;
    return OK;
}

API int32_t IMG_Dispose(Image* image)
{
    CHECK_ARG(image);
    delete image;
    return OK;
}
