// Stand-in for the maker's native library: errors, text, the system and its simulated transport.
// The transport is simulated: two GigE-like interfaces and three cameras between them, each with
// its own id, serial, IP and MAC address. Opening a camera marks it AlreadyOpenReadWrite until
// DEV_Dispose; the frames it delivers are made by acquisition.cpp.
#include "common.h"
#include <atomic>
#include <chrono>
#include <cstdio>
#include <cstring>
#include <mutex>

static thread_local std::string lastError;

int32_t fail(int32_t code, const std::string& message)
{
    lastError = message;
    return code;
}

int32_t copyText(const std::string& text, char* buf, size_t* pSize)
{
    CHECK(pSize, INVALID_ARGUMENT, "Null size pointer");
    size_t capacity = *pSize;
    size_t n = capacity == 0 ? 0 : std::min(text.size(), capacity - 1);
    if (buf && capacity > 0) {
        memcpy(buf, text.data(), n);
        buf[n] = 0;
    }
    *pSize = n + 1;
    return OK;
}

uint64_t nowNs()
{
    return std::chrono::duration_cast<std::chrono::nanoseconds>(std::chrono::steady_clock::now().time_since_epoch()).count();
}

API void ERR_GetLastErrorMessage(char* buf, size_t* pSize)
{
    copyText(lastError, buf, pSize);
}

// ---- the simulated transport ----

static const int INTERFACE_COUNT = 2, DEVICE_COUNT = 3;
static const int deviceInterface[DEVICE_COUNT] = { 0, 0, 1 };
static bool deviceOpen[DEVICE_COUNT];
static std::mutex devicesMutex;
static std::atomic<int> initCount;
static thread_local std::vector<InterfaceInfo> lastInterfaces;
static thread_local std::vector<DeviceInfo> lastDevices;

static InterfaceInfo interfaceInfo(int index)
{
    InterfaceInfo info {};
    snprintf(info.Id, sizeof info.Id, "SimIf%d", index);
    snprintf(info.DisplayName, sizeof info.DisplayName, "Simulated GigE interface %d", index);
    info.IpAddress = 0xC0A80001u + (uint32_t)(index << 8);       // 192.168.<index>.1
    info.MacAddress = 0x001C2D000000ull + (uint64_t)index;
    info.SubnetMask = 0xFFFFFF00u;
    return info;
}

DeviceInfo deviceInfo(int index)
{
    static const char* models[DEVICE_COUNT] = { "SimCam M640", "SimCam C640", "SimCam P640" };
    DeviceInfo info {};
    snprintf(info.Id, sizeof info.Id, "SimCam%d", index);
    snprintf(info.Vendor, sizeof info.Vendor, "Simulated Cameras");
    snprintf(info.Model, sizeof info.Model, "%s", models[index]);
    snprintf(info.DisplayName, sizeof info.DisplayName, "%s (SimCam%d)", models[index], index);
    snprintf(info.UserDefinedName, sizeof info.UserDefinedName, "Camera%d", index);
    snprintf(info.SerialNumber, sizeof info.SerialNumber, "SN%05d", 1001 + index);
    snprintf(info.Version, sizeof info.Version, "1.%d.0", index);
    {
        std::lock_guard<std::mutex> lock(devicesMutex);
        info.AccessStatus = deviceOpen[index] ? 5 : 1;              // AlreadyOpenReadWrite : AvailableReadWrite
    }
    info.InterfaceInfo = interfaceInfo(deviceInterface[index]);
    info.IpAddress = info.InterfaceInfo.IpAddress + 10 + (uint32_t)index;
    info.SubnetMask = info.InterfaceInfo.SubnetMask;
    info.DefaultGateway = info.InterfaceInfo.IpAddress;
    info.MacAddress = 0x001C2D100000ull + (uint64_t)index;
    return info;
}

static int findInterface(const InterfaceInfo& info)
{
    for (int i = 0; i < INTERFACE_COUNT; i++)
        if (strncmp(interfaceInfo(i).Id, info.Id, sizeof info.Id) == 0)
            return i;
    return -1;
}

static void enumerateDevices(const std::vector<int>& interfaces)
{
    lastDevices.clear();
    for (int d = 0; d < DEVICE_COUNT; d++)
        for (int itf : interfaces)
            if (deviceInterface[d] == itf)
                lastDevices.push_back(deviceInfo(d));
}

API int32_t SYS_Initialize()
{
    initCount++;
    return OK;
}

API int32_t SYS_Dispose()
{
    CHECK(initCount > 0, LOGICAL, "SYS_Dispose: the system is not initialized");
    initCount--;
    return OK;
}

API int32_t SYS_EnumerateInterfaces()
{
    lastInterfaces.clear();
    for (int i = 0; i < INTERFACE_COUNT; i++)
        lastInterfaces.push_back(interfaceInfo(i));
    return OK;
}

API int32_t SYS_GetInterfaceCount(size_t* count)
{
    CHECK_ARG(count);
    *count = lastInterfaces.size();
    return OK;
}

API int32_t SYS_GetInterfaceByIndex(int64_t index, InterfaceInfo* info)
{
    return fromList(lastInterfaces, index, info, "SYS_GetInterfaceByIndex");
}

API int32_t SYS_EnumerateDevices(uint64_t)
{
    enumerateDevices({ 0, 1 });
    return OK;
}

API int32_t SYS_EnumerateDevicesByInterface(InterfaceInfo info, uint64_t)
{
    enumerateDevices({ findInterface(info) });
    return OK;
}

API int32_t SYS_EnumerateDevicesByInterfaces(const InterfaceInfo* infos, size_t count, uint64_t)
{
    CHECK(infos || count == 0, INVALID_ARGUMENT, "SYS_EnumerateDevicesByInterfaces: null interface list");
    std::vector<int> interfaces;
    for (size_t i = 0; i < count; i++)
        interfaces.push_back(findInterface(infos[i]));
    enumerateDevices(interfaces);
    return OK;
}

API int32_t SYS_GetDeviceCount(size_t* count)
{
    CHECK_ARG(count);
    *count = lastDevices.size();
    return OK;
}

API int32_t SYS_GetDeviceByIndex(int64_t index, DeviceInfo* info)
{
    return fromList(lastDevices, index, info, "SYS_GetDeviceByIndex");
}

API int32_t SYS_CreateDevice(DeviceInfo info, void** hDevice)
{
    CHECK_ARG(hDevice);
    int index = -1;
    for (int d = 0; d < DEVICE_COUNT; d++)
        if (strncmp(info.Id, deviceInfo(d).Id, sizeof info.Id) == 0)
            index = d;
    CHECK(index >= 0, INVALID_ARGUMENT, std::string("SYS_CreateDevice: no device with id '") + info.Id + "'");
    {
        std::lock_guard<std::mutex> lock(devicesMutex);
        CHECK(!deviceOpen[index], ACCESS, std::string("SYS_CreateDevice: device '") + info.Id + "' is already open");
        deviceOpen[index] = true;
    }
    Device* device = new Device();
    device->index = index;
    device->openedAt = nowNs();
    buildDeviceMaps(device);
    *hDevice = device;
    return OK;
}

API int32_t SYS_GetNodeMap(void** hNodeMap)
{
    CHECK_ARG(hNodeMap);
    static NodeMap* map = [] { NodeMap* m = new NodeMap(); buildSystemMap(*m); return m; }();
    *hNodeMap = map;
    return OK;
}

API int32_t SYS_GetInterfaceNodemap(InterfaceInfo info, void** hNodeMap)
{
    CHECK_ARG(hNodeMap);
    static NodeMap* maps = [] {
        NodeMap* m = new NodeMap[INTERFACE_COUNT];
        for (int i = 0; i < INTERFACE_COUNT; i++)
            buildInterfaceMap(m[i], interfaceInfo(i));
        return m;
    }();
    int index = findInterface(info);
    CHECK(index >= 0, INVALID_ARGUMENT, std::string("SYS_GetInterfaceNodemap: no interface with id '") + info.Id + "'");
    *hNodeMap = &maps[index];
    return OK;
}

// ---- devices: identity and lifetime ----

API int32_t DEV_GetInfo(Device* device, DeviceInfo* info)
{
    CHECK_ARG(device && info);
    *info = deviceInfo(device->index);
    return OK;
}

API int32_t DEV_GetTimestampFrequency(Device* device, uint64_t* frequency)
{
    CHECK_ARG(device && frequency);
    *frequency = 1000000000;   // timestamps count nanoseconds since the device was opened
    return OK;
}

API int32_t DEV_GetNodeMap(Device* device, void** hNodeMap)
{
    CHECK_ARG(device && hNodeMap);
    *hNodeMap = &device->remote;
    return OK;
}

API int32_t DEV_GetTLDeviceNodeMap(Device* device, void** hNodeMap)
{
    CHECK_ARG(device && hNodeMap);
    *hNodeMap = &device->tlDevice;
    return OK;
}

API int32_t DEV_GetDatastreamNodeMap(Device* device, void** hNodeMap)
{
    CHECK_ARG(device && hNodeMap);
    *hNodeMap = &device->datastream;
    return OK;
}

API int32_t DEV_Dispose(Device* device)
{
    CHECK_ARG(device);
    {
        std::lock_guard<std::mutex> lock(devicesMutex);
        deviceOpen[device->index] = false;
    }
    delete device;
    return OK;
}

// ---- text ----

API int32_t STR_AddressToString(uint32_t address, char* buf, size_t* pSize)
{
    char text[16];
    snprintf(text, sizeof text, "%u.%u.%u.%u", address >> 24, (address >> 16) & 0xFF, (address >> 8) & 0xFF, address & 0xFF);
    return copyText(text, buf, pSize);
}

API int32_t STR_MacAddressToString(uint64_t address, char* buf, size_t* pSize)
{
    std::string text;
    for (int shift = 40; shift >= 0; shift -= 8) {
        char pair[3];
        snprintf(pair, sizeof pair, "%02X", (unsigned)((address >> shift) & 0xFF));
        text += (shift == 40 ? "" : ":") + std::string(pair);
    }
    return copyText(text, buf, pSize);
}

API int32_t STR_AccessStatusToString(int32_t status, char* buf, size_t* pSize)
{
    static const char* names[] = { "UnknownAccessStatus", "AvailableReadWrite", "AvailableReadOnly", "Unreachable", "Busy", "AlreadyOpenReadWrite", "AlreadyOpenReadOnly" };
    CHECK(status >= 0 && status <= 6, INVALID_ARGUMENT, "STR_AccessStatusToString: unknown access status " + std::to_string(status));
    return copyText(names[status], buf, pSize);
}
