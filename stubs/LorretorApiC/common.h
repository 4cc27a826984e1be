// Stand-in for the maker's native camera library, libLorretorApiC.so, which cannot be had.
// It exports the C ABI that the C# wrapper calls. The cameras behind it are simulated (see
// system.cpp); everything the library computes (node rules, conversion, defect detection,
// polarization, text) is done for real.
#pragma once
#include <cstdint>
#include <cstddef>
#include <functional>
#include <map>
#include <memory>
#include <string>
#include <vector>

#define API extern "C" __attribute__((visibility("default")))

// LorretorError, in the order of the C# enum.
enum : int32_t { OK, ERR, BAD_ALLOC, INVALID_ARGUMENT, OUT_OF_RANGE, PROPERTY, RUNTIME, LOGICAL, ACCESS, TIMEOUT };

// Sets the calling thread's last error message and returns the code.
int32_t fail(int32_t code, const std::string& message);
// Writes text by the (char* buf, size_t* pSize) convention of the API.
int32_t copyText(const std::string& text, char* buf, size_t* pSize);

#define CHECK(cond, code, msg) do { if (!(cond)) return fail(code, msg); } while (0)
#define CHECK_ARG(p) CHECK(p, INVALID_ARGUMENT, std::string(__func__) + ": null argument")

// Hands out one entry of a list, or fails with the out-of-range code.
template <typename T, typename U> int32_t fromList(const std::vector<T>& list, int64_t index, U* out, const char* what)
{
    CHECK_ARG(out);
    CHECK(index >= 0 && index < (int64_t)list.size(), OUT_OF_RANGE, std::string(what) + ": index " + std::to_string(index) + " is out of range");
    *out = list[index];
    return OK;
}

struct InterfaceInfo {
    char Id[1024];
    char DisplayName[1024];
    uint32_t IpAddress;
    uint64_t MacAddress;
    uint32_t SubnetMask;
};

struct DeviceInfo {
    char Id[1024], Vendor[1024], Model[1024], DisplayName[1024], UserDefinedName[1024], SerialNumber[1024], Version[1024];
    int32_t AccessStatus;
    uint32_t IpAddress, SubnetMask, DefaultGateway;
    uint64_t MacAddress;
    ::InterfaceInfo InterfaceInfo;
};

// GenApi enums, in the order of the C# enums.
enum InterfaceType : int32_t { intfIValue, intfIBase, intfIInteger, intfIBoolean, intfICommand, intfIFloat, intfIString, intfIRegister, intfICategory, intfIEnumeration, intfIEnumEntry, intfIPort };
enum AccessMode : int32_t { NI, NA, WO, RO, RW };
enum Representation : int32_t { Linear, Logarithmic, BooleanRepr, PureNumber, HexNumber, IPV4Address, MACAddress };
enum DisplayNotation : int32_t { fnAutomatic, fnFixed, fnScientific };

// PFNC pixel formats (PfncFormat in C#).
enum : uint32_t {
    Mono8 = 0x01080001, Mono16 = 0x01100007, BayerRG8 = 0x01080009, BayerRG16 = 0x0110002F,
    RGB8 = 0x02180014, Mono32 = 0x81200001, Float32 = 0x81200002
};
int bytesPerPixel(uint32_t format);  // 0 for a format this library does not know

struct NodeMap;
typedef void (*NodeCallback)(void* hNode, void* context);

struct Node {
    std::string name, displayName, toolTip, description, unit;
    int32_t type = intfIInteger;
    int32_t access = RW, imposedAccess = -1;
    int32_t visibility = 0, imposedVisibility = -1;
    int64_t pollingTime = -1, sincePoll = 0;
    bool streamable = false, cacheValid = false;
    int64_t i = 0, imin = 0, imax = 0, inc = 1;     // integer value; enumeration and entry value
    int32_t representation = Linear;
    double f = 0, fmin = 0, fmax = 0;                // float value
    int32_t notation = fnAutomatic;
    int64_t precision = 6;
    std::string s;                                   // string value
    int64_t maxLength = 0;
    std::vector<uint8_t> reg;                        // register bytes
    int64_t address = 0;
    bool done = true;                                // command state
    std::vector<Node*> features, parents;            // category tree, enumeration entries
    std::vector<Node*> selected, selecting;          // selector links
    std::map<int64_t, double> perSelector;           // a selected float's value per selector value
    std::function<int64_t()> dynamicMax;
    std::function<void(Node*)> onExecute, onPoll;
    std::vector<std::pair<NodeCallback, void*>*> callbacks;
    NodeMap* map = nullptr;
};

struct NodeMap {
    std::string deviceName;
    std::vector<std::unique_ptr<Node>> nodes;
    Node* add(const std::string& name, int32_t type, int32_t access, Node* category = nullptr);
    Node* find(const std::string& name) const;
};

// Adds an enumeration entry to an enumeration node.
Node* addEntry(Node* enumeration, const std::string& symbolic, int64_t value);
// Tells the node's callbacks (and those of the features it selects) that its value changed.
void changed(Node* node);

struct Device;
void buildSystemMap(NodeMap& map);
void buildInterfaceMap(NodeMap& map, const InterfaceInfo& info);
void buildDeviceMaps(Device* device);

struct Image {
    int64_t width = 0, height = 0, offsetX = 0, offsetY = 0, paddingX = 0, paddingY = 0;
    uint32_t format = 0;
    uint64_t frameId = 0, timestamp = 0;
    std::vector<uint8_t> own;      // what this library allocated; empty when wrapping caller memory
    uint8_t* data = nullptr;
    std::unique_ptr<NodeMap> chunks;
    int64_t payloadSize() const { return width * height * bytesPerPixel(format); }
};
Image* newImage(int64_t width, int64_t height, uint32_t format);

typedef void (*DeviceEventCallback)(void* hDevice, uint64_t eventId, void* context);
const uint64_t EVENT_FRAME_DELIVERED = 0x9001;

struct Device {
    int index;                     // which simulated camera
    NodeMap remote, tlDevice, datastream;
    uint64_t openedAt;             // steady clock, ns
    bool acquiring = false, events = false, chunks = false;
    uint64_t numFrames = 0, delivered = 0;
    int64_t width = 0, height = 0, offsetX = 0, offsetY = 0;
    uint32_t format = 0;
    double exposure = 0;
    DeviceEventCallback eventCallback = nullptr;
    void* eventContext = nullptr;
};
DeviceInfo deviceInfo(int index);
uint64_t nowNs();
