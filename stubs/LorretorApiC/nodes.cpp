// Stand-in for the maker's native library: GenApi node maps and nodes. The feature model is the
// simulated camera's; the rules (access, ranges, increments, enumerations, selectors, caching,
// polling, change callbacks, save and load) are done for real.
#include "common.h"
#include <algorithm>
#include <cmath>
#include <cstdio>
#include <cstring>
#include <fstream>
#include <sstream>

// ---- building maps ----

Node* NodeMap::add(const std::string& name, int32_t type, int32_t access, Node* category)
{
    nodes.emplace_back(new Node());
    Node* n = nodes.back().get();
    n->name = n->displayName = name;
    n->type = type;
    n->access = access;
    n->map = this;
    if (category) {
        category->features.push_back(n);
        n->parents.push_back(category);
    }
    return n;
}

Node* NodeMap::find(const std::string& name) const
{
    for (auto& n : nodes)
        if (n->name == name)
            return n.get();
    return nullptr;
}

Node* addEntry(Node* enumeration, const std::string& symbolic, int64_t value)
{
    Node* e = enumeration->map->add("EnumEntry_" + enumeration->name + "_" + symbolic, intfIEnumEntry, RO, enumeration);
    e->s = symbolic;
    e->i = value;
    e->f = (double)value;
    return e;
}

static Node* integer(NodeMap& m, Node* cat, const std::string& name, int32_t access, int64_t value, int64_t min, int64_t max, int64_t inc, const std::string& tip)
{
    Node* n = m.add(name, intfIInteger, access, cat);
    n->i = value, n->imin = min, n->imax = max, n->inc = inc, n->toolTip = n->description = tip;
    n->streamable = access == RW;
    return n;
}

static Node* text(NodeMap& m, Node* cat, const std::string& name, const std::string& value)
{
    Node* n = m.add(name, intfIString, RO, cat);
    n->s = value, n->maxLength = 1024, n->toolTip = n->description = name + " of this module.";
    return n;
}

void buildSystemMap(NodeMap& m)
{
    m.deviceName = "System";
    Node* root = m.add("Root", intfICategory, RO);
    text(m, root, "TLVendorName", "Simulated Cameras");
    text(m, root, "TLModelName", "Simulated transport layer");
    text(m, root, "TLVersion", "1.0");
}

void buildInterfaceMap(NodeMap& m, const InterfaceInfo& info)
{
    m.deviceName = info.Id;
    Node* root = m.add("Root", intfICategory, RO);
    text(m, root, "InterfaceID", info.Id);
    text(m, root, "InterfaceDisplayName", info.DisplayName);
    integer(m, root, "GevInterfaceSubnetIPAddress", RO, info.IpAddress, 0, 0xFFFFFFFFll, 1, "IP address of the interface.")->representation = IPV4Address;
}

void buildDeviceMaps(Device* d)
{
    DeviceInfo info = deviceInfo(d->index);
    NodeMap& m = d->remote;
    m.deviceName = info.Id;
    Node* root = m.add("Root", intfICategory, RO);
    Node* control = m.add("DeviceControl", intfICategory, RO, root);
    Node* format = m.add("ImageFormatControl", intfICategory, RO, root);
    Node* acquisition = m.add("AcquisitionControl", intfICategory, RO, root);
    Node* analog = m.add("AnalogControl", intfICategory, RO, root);
    Node* chunks = m.add("ChunkDataControl", intfICategory, RO, root);

    text(m, control, "DeviceVendorName", info.Vendor);
    text(m, control, "DeviceModelName", info.Model);
    Node* userId = m.add("DeviceUserID", intfIString, RW, control);
    userId->s = info.UserDefinedName, userId->maxLength = 16, userId->streamable = true;
    userId->toolTip = "User-programmable device identifier.";
    Node* temperature = m.add("DeviceTemperature", intfIFloat, RO, control);
    temperature->f = 35.0, temperature->fmin = -40, temperature->fmax = 125, temperature->unit = "C";
    temperature->pollingTime = 1000;
    temperature->onPoll = [](Node* n) { n->f = std::min(n->fmax, n->f + 0.5); };   // the sensor warms up
    Node* latchValue = integer(m, control, "TimestampLatchValue", RO, 0, 0, INT64_MAX, 1, "Timestamp latched by TimestampLatch.");
    Node* latch = m.add("TimestampLatch", intfICommand, WO, control);
    latch->toolTip = "Latches the current timestamp into TimestampLatchValue.";
    latch->onExecute = [d, latchValue](Node*) { latchValue->i = (int64_t)(nowNs() - d->openedAt); changed(latchValue); };
    Node* lut = m.add("LUTValueAll", intfIRegister, RW, control);
    lut->reg.assign(16, 0), lut->address = 0x10000, lut->toolTip = "Raw lookup table memory.";

    Node* sensorWidth = integer(m, format, "SensorWidth", RO, 640, 640, 640, 1, "Effective width of the sensor in pixels.");
    Node* sensorHeight = integer(m, format, "SensorHeight", RO, 480, 480, 480, 1, "Effective height of the sensor in pixels.");
    Node* width = integer(m, format, "Width", RW, 640, 16, 640, 4, "Width of the image in pixels.");
    Node* height = integer(m, format, "Height", RW, 480, 16, 480, 2, "Height of the image in pixels.");
    Node* offsetX = integer(m, format, "OffsetX", RW, 0, 0, 624, 4, "Horizontal offset of the region of interest.");
    Node* offsetY = integer(m, format, "OffsetY", RW, 0, 0, 464, 2, "Vertical offset of the region of interest.");
    width->dynamicMax = [=] { return sensorWidth->i - offsetX->i; };
    height->dynamicMax = [=] { return sensorHeight->i - offsetY->i; };
    offsetX->dynamicMax = [=] { return sensorWidth->i - width->i; };
    offsetY->dynamicMax = [=] { return sensorHeight->i - height->i; };
    Node* pixelFormat = m.add("PixelFormat", intfIEnumeration, RW, format);
    pixelFormat->i = Mono8, pixelFormat->streamable = true, pixelFormat->toolTip = "Format of the pixels delivered.";
    for (auto f : { std::make_pair("Mono8", Mono8), { "Mono16", Mono16 }, { "BayerRG8", BayerRG8 }, { "BayerRG16", BayerRG16 }, { "RGB8", RGB8 } })
        addEntry(pixelFormat, f.first, f.second);
    Node* reverseX = m.add("ReverseX", intfIBoolean, RW, format);
    reverseX->streamable = true, reverseX->toolTip = "Flips the image horizontally.";

    Node* exposure = m.add("ExposureTime", intfIFloat, RW, acquisition);
    exposure->f = 5000, exposure->fmin = 10, exposure->fmax = 1000000, exposure->unit = "us";
    exposure->notation = fnFixed, exposure->precision = 2, exposure->streamable = true;
    exposure->toolTip = "Exposure time in microseconds.";
    exposure->description = "Sets the time during which the sensor is exposed, in microseconds.";

    Node* gainSelector = m.add("GainSelector", intfIEnumeration, RW, analog);
    addEntry(gainSelector, "All", 0), addEntry(gainSelector, "Red", 1), addEntry(gainSelector, "Blue", 2);
    gainSelector->toolTip = "Selects which gain Gain controls.";
    Node* gain = m.add("Gain", intfIFloat, RW, analog);
    gain->fmin = 0, gain->fmax = 24, gain->unit = "dB", gain->representation = Logarithmic;
    gain->toolTip = "Gain of the selected channel.";
    gainSelector->selected.push_back(gain);
    gain->selecting.push_back(gainSelector);

    Node* chunkMode = m.add("ChunkModeActive", intfIBoolean, RW, chunks);
    chunkMode->streamable = true, chunkMode->toolTip = "Adds chunk data to the frames.";

    NodeMap& tl = d->tlDevice;
    tl.deviceName = std::string(info.Id) + "-TL";
    Node* tlRoot = tl.add("Root", intfICategory, RO);
    text(tl, tlRoot, "DeviceID", info.Id);
    text(tl, tlRoot, "DeviceVendorName", info.Vendor);
    text(tl, tlRoot, "DeviceModelName", info.Model);
    text(tl, tlRoot, "DeviceSerialNumber", info.SerialNumber);
    integer(tl, tlRoot, "GevDeviceIPAddress", RO, info.IpAddress, 0, 0xFFFFFFFFll, 1, "IP address of the device.")->representation = IPV4Address;

    NodeMap& ds = d->datastream;
    ds.deviceName = std::string(info.Id) + "-Stream";
    Node* dsRoot = ds.add("Root", intfICategory, RO);
    text(ds, dsRoot, "StreamID", "Stream0");
    text(ds, dsRoot, "StreamType", "GEV");
}

// ---- rules ----

static int32_t effectiveAccess(const Node* n)
{
    if (n->access == NI || n->imposedAccess < 0 || n->imposedAccess > RW)
        return n->access;
    // Read and write rights as bits (RO 1, WO 2, RW 3): an imposed mode can only take rights away.
    static const int bits[] = { 0, 0, 2, 1, 3 };
    static const int32_t modes[] = { NA, RO, WO, RW };
    return modes[bits[n->access] & bits[n->imposedAccess]];
}
static bool readable(const Node* n) { int32_t a = effectiveAccess(n); return a == RO || a == RW; }
static bool writable(const Node* n) { int32_t a = effectiveAccess(n); return a == WO || a == RW; }

#define READABLE(n) do { CHECK_ARG(n); CHECK(readable(n), ACCESS, "Node '" + (n)->name + "' is not readable"); (n)->cacheValid = true; } while (0)
#define WRITABLE(n) do { CHECK_ARG(n); CHECK(writable(n), ACCESS, "Node '" + (n)->name + "' is not writable"); } while (0)
#define TYPED(n, t) CHECK((n)->type == (t), INVALID_ARGUMENT, "Node '" + (n)->name + "' is not of the type this call needs")

void changed(Node* n)
{
    std::vector<Node*> touched = { n };
    touched.insert(touched.end(), n->selected.begin(), n->selected.end());
    for (Node* t : touched) {
        t->cacheValid = false;
        auto callbacks = t->callbacks;
        for (auto* c : callbacks)
            c->first(t, c->second);
    }
}

static int64_t intMax(const Node* n) { return n->dynamicMax ? std::min(n->imax, n->dynamicMax()) : n->imax; }
static double& floatValue(Node* n) { return n->selecting.empty() ? n->f : n->perSelector[n->selecting[0]->i]; }
static Node* currentEntry(const Node* n)
{
    for (Node* e : n->features)
        if (e->i == n->i)
            return e;
    return nullptr;
}

static int32_t setInteger(Node* n, int64_t v)
{
    WRITABLE(n);
    CHECK(v >= n->imin && v <= intMax(n), OUT_OF_RANGE, n->name + ": " + std::to_string(v) + " is outside [" + std::to_string(n->imin) + ", " + std::to_string(intMax(n)) + "]");
    CHECK((v - n->imin) % n->inc == 0, OUT_OF_RANGE, n->name + ": " + std::to_string(v) + " is not a multiple of the increment " + std::to_string(n->inc) + " from the minimum");
    n->i = v;
    changed(n);
    return OK;
}

static int32_t setFloat(Node* n, double v)
{
    WRITABLE(n);
    CHECK(v >= n->fmin && v <= n->fmax, OUT_OF_RANGE, n->name + ": " + std::to_string(v) + " is outside [" + std::to_string(n->fmin) + ", " + std::to_string(n->fmax) + "]");
    floatValue(n) = v;
    changed(n);
    return OK;
}

static int32_t setEnumeration(Node* n, int64_t v)
{
    WRITABLE(n);
    CHECK(std::any_of(n->features.begin(), n->features.end(), [v](Node* e) { return e->i == v; }), OUT_OF_RANGE, n->name + ": no entry has the value " + std::to_string(v));
    if (n->i != v) {
        n->i = v;
        changed(n);
    }
    return OK;
}

static int32_t setString(Node* n, const std::string& v)
{
    WRITABLE(n);
    CHECK((int64_t)v.size() <= n->maxLength, OUT_OF_RANGE, n->name + ": the text is longer than " + std::to_string(n->maxLength) + " characters");
    n->s = v;
    changed(n);
    return OK;
}

static int32_t setBoolean(Node* n, bool v)
{
    WRITABLE(n);
    n->i = v;
    changed(n);
    return OK;
}

static int32_t execute(Node* n)
{
    WRITABLE(n);
    n->done = false;
    if (n->onExecute)
        n->onExecute(n);
    n->done = true;
    return OK;
}

static int32_t setRegister(Node* n, const uint8_t* data, int64_t length)
{
    WRITABLE(n);
    CHECK(data || length == 0, INVALID_ARGUMENT, n->name + ": null data");
    CHECK(length >= 0 && length <= (int64_t)n->reg.size(), OUT_OF_RANGE, n->name + ": the register holds " + std::to_string(n->reg.size()) + " bytes");
    std::copy(data, data + length, n->reg.begin());
    changed(n);
    return OK;
}

static int32_t toString(Node* n, std::string& out)
{
    char buf[64];
    switch (n->type) {
    case intfIInteger: READABLE(n); out = std::to_string(n->i); return OK;
    case intfIBoolean: READABLE(n); out = n->i ? "True" : "False"; return OK;
    case intfIString: READABLE(n); out = n->s; return OK;
    case intfIEnumEntry: READABLE(n); out = n->s; return OK;
    case intfICommand: out = n->done ? "1" : "0"; return OK;
    case intfIFloat:
        READABLE(n);
        snprintf(buf, sizeof buf, n->notation == fnFixed ? "%.*f" : n->notation == fnScientific ? "%.*e" : "%.*g", (int)n->precision, floatValue(n));
        out = buf;
        return OK;
    case intfIEnumeration:
        READABLE(n);
        out = currentEntry(n)->s;
        return OK;
    case intfIRegister:
        READABLE(n);
        out = "0x";
        for (uint8_t b : n->reg) {
            snprintf(buf, sizeof buf, "%02X", b);
            out += buf;
        }
        return OK;
    }
    return fail(LOGICAL, "Node '" + n->name + "' has no value to give as text");
}

static int32_t fromString(Node* n, const std::string& v)
{
    char* end = nullptr;
    switch (n->type) {
    case intfIInteger: {
        long long value = strtoll(v.c_str(), &end, 0);
        CHECK(!v.empty() && *end == 0, INVALID_ARGUMENT, n->name + ": '" + v + "' is not an integer");
        return setInteger(n, value);
    }
    case intfIFloat: {
        double value = strtod(v.c_str(), &end);
        CHECK(!v.empty() && *end == 0, INVALID_ARGUMENT, n->name + ": '" + v + "' is not a number");
        return setFloat(n, value);
    }
    case intfIBoolean: {
        std::string lower = v;
        std::transform(lower.begin(), lower.end(), lower.begin(), ::tolower);
        CHECK(lower == "true" || lower == "false" || lower == "1" || lower == "0", INVALID_ARGUMENT, n->name + ": '" + v + "' is not a boolean");
        return setBoolean(n, lower == "true" || lower == "1");
    }
    case intfIString: return setString(n, v);
    case intfICommand: return execute(n);
    case intfIEnumeration:
        for (Node* e : n->features)
            if (e->s == v)
                return setEnumeration(n, e->i);
        return fail(INVALID_ARGUMENT, n->name + ": no entry is named '" + v + "'");
    case intfIRegister: {
        CHECK(v.size() % 2 == 0 && v.rfind("0x", 0) == 0, INVALID_ARGUMENT, n->name + ": '" + v + "' is not 0x and hex byte pairs");
        std::vector<uint8_t> bytes;
        for (size_t k = 2; k < v.size(); k += 2) {
            std::string pair = v.substr(k, 2);
            bytes.push_back((uint8_t)strtoul(pair.c_str(), &end, 16));
            CHECK(*end == 0, INVALID_ARGUMENT, n->name + ": '" + v + "' is not 0x and hex byte pairs");
        }
        return setRegister(n, bytes.data(), (int64_t)bytes.size());
    }
    }
    return fail(ACCESS, "Node '" + n->name + "' cannot be set from text");
}

static std::vector<Node*> children(Node* n, int32_t linkType)
{
    switch (linkType) {
    case 0: return n->parents;                                       // ctParentNodes
    case 1: case 2: case 5: return n->features;                      // reading, writing, terminal
    case 3: case 6: return n->selected;                              // invalidating, value changing
    case 4: return n->selecting;                                     // depending nodes
    }
    return {};
}

static const char* visibilityNames[] = { "Beginner", "Expert", "Guru", "Invisible" };
static const char* accessNames[] = { "NI", "NA", "WO", "RO", "RW" };

// Each property as name, value and attributes.
static std::vector<std::vector<std::string>> properties(Node* n)
{
    std::vector<std::vector<std::string>> p = {
        { "Name", n->name, "NameSpace=\"Standard\"" },
        { "DisplayName", n->displayName, "" },
        { "ToolTip", n->toolTip, "" },
        { "Description", n->description, "" },
        { "Visibility", visibilityNames[n->imposedVisibility >= 0 ? n->imposedVisibility : n->visibility], "" },
        { "AccessMode", accessNames[effectiveAccess(n)], "" },
        { "Streamable", n->streamable ? "Yes" : "No", "" },
    };
    if (n->type == intfIInteger)
        p.push_back({ "Min", std::to_string(n->imin), "" }), p.push_back({ "Max", std::to_string(intMax(n)), "" }), p.push_back({ "Inc", std::to_string(n->inc), "" });
    if (n->type == intfIFloat)
        p.push_back({ "Min", std::to_string(n->fmin), "" }), p.push_back({ "Max", std::to_string(n->fmax), "" }), p.push_back({ "Unit", n->unit, "" });
    if (n->pollingTime >= 0)
        p.push_back({ "PollingTime", std::to_string(n->pollingTime), "" });
    return p;
}

// ---- node maps ----

API int32_t NODEMAP_GetNode(NodeMap* m, const char* name, void** hNode)
{
    CHECK_ARG(m && name && hNode);
    *hNode = m->find(name);   // an unknown name gives a zero handle
    return OK;
}

API int32_t NODEMAP_GetNumNodes(NodeMap* m, int64_t* num)
{
    CHECK_ARG(m && num);
    *num = (int64_t)m->nodes.size();
    return OK;
}

API int32_t NODEMAP_GetNodeByIndex(NodeMap* m, int64_t index, void** hNode)
{
    CHECK_ARG(m && hNode);
    CHECK(index >= 0 && index < (int64_t)m->nodes.size(), OUT_OF_RANGE, "NODEMAP_GetNodeByIndex: index " + std::to_string(index) + " is out of range");
    *hNode = m->nodes[index].get();
    return OK;
}

API int32_t NODEMAP_InvalidateNodes(NodeMap* m)
{
    CHECK_ARG(m);
    for (auto& n : m->nodes)
        n->cacheValid = false;
    return OK;
}

API int32_t NODEMAP_GetDeviceName(NodeMap* m, char* buf, size_t* pSize)
{
    CHECK_ARG(m);
    return copyText(m->deviceName, buf, pSize);
}

API int32_t NODEMAP_Poll(NodeMap* m, int64_t elapsedTime)
{
    CHECK_ARG(m);
    for (auto& n : m->nodes) {
        if (n->pollingTime < 0)
            continue;
        n->sincePoll += elapsedTime;
        if (n->sincePoll >= n->pollingTime) {
            n->sincePoll = 0;
            if (n->onPoll)
                n->onPoll(n.get());
            changed(n.get());
        }
    }
    return OK;
}

// The file holds one "Name=value" line for each streamable feature that can be read and written.
API int32_t NODEMAP_SaveToFile(NodeMap* m, const char* fileName)
{
    CHECK_ARG(m && fileName);
    std::ofstream file(fileName);
    CHECK(file, RUNTIME, std::string("NODEMAP_SaveToFile: cannot write '") + fileName + "'");
    for (auto& n : m->nodes) {
        std::string value;
        if (n->streamable && readable(n.get()) && writable(n.get()) && toString(n.get(), value) == OK)
            file << n->name << '=' << value << '\n';
    }
    return OK;
}

API int32_t NODEMAP_LoadFromFile(NodeMap* m, const char* fileName)
{
    CHECK_ARG(m && fileName);
    std::ifstream file(fileName);
    CHECK(file, RUNTIME, std::string("NODEMAP_LoadFromFile: cannot read '") + fileName + "'");
    std::string line;
    while (std::getline(file, line)) {
        size_t eq = line.find('=');
        if (line.empty())
            continue;
        CHECK(eq != std::string::npos, INVALID_ARGUMENT, "NODEMAP_LoadFromFile: '" + line + "' is not Name=value");
        Node* n = m->find(line.substr(0, eq));
        CHECK(n, INVALID_ARGUMENT, "NODEMAP_LoadFromFile: no node is named '" + line.substr(0, eq) + "'");
        int32_t result = fromString(n, line.substr(eq + 1));
        if (result != OK)
            return result;
    }
    return OK;
}

// ---- nodes: description ----

#define TEXT_GETTER(fn, field) API int32_t fn(Node* n, char* buf, size_t* pSize) { CHECK_ARG(n); return copyText(field, buf, pSize); }
#define VALUE_GETTER(fn, T, expr) API int32_t fn(Node* n, T* out) { CHECK_ARG(n && out); *out = (expr); return OK; }

TEXT_GETTER(NODE_GetName, n->name)
TEXT_GETTER(NODE_GetToolTip, n->toolTip)
TEXT_GETTER(NODE_GetDescription, n->description)
TEXT_GETTER(NODE_GetDisplayName, n->displayName)
TEXT_GETTER(NODE_GetDeviceName, n->map->deviceName)
TEXT_GETTER(NODE_GetEventId, std::string())
TEXT_GETTER(NODE_GetDocuURL, std::string())
VALUE_GETTER(NODE_GetNamSpace, int32_t, 1)                                     // Standard
VALUE_GETTER(NODE_GetVisibility, int32_t, n->imposedVisibility >= 0 ? n->imposedVisibility : n->visibility)
VALUE_GETTER(NODE_IsCachable, int32_t, n->pollingTime < 0)
VALUE_GETTER(NODE_IsAccessModeCacheable, int32_t, 1)
VALUE_GETTER(NODE_GetCachingMode, int32_t, n->pollingTime < 0 ? 1 : 0)        // WriteThrough : NoCache
VALUE_GETTER(NODE_GetPollingTime, int64_t, n->pollingTime)
VALUE_GETTER(NODE_IsStreamable, int32_t, n->streamable)
VALUE_GETTER(NODE_IsDeprecated, int32_t, 0)
VALUE_GETTER(NODE_GetPrincipalInterfaceType, int32_t, n->type)
VALUE_GETTER(NODE_IsFeature, int32_t, !n->parents.empty() && n->parents[0]->type == intfICategory)
VALUE_GETTER(NODE_GetAccessMode, int32_t, effectiveAccess(n))
VALUE_GETTER(NODE_IsValueCacheValid, int32_t, n->cacheValid)
VALUE_GETTER(IsNodeReadable, int32_t, readable(n))
VALUE_GETTER(IsNodeWritable, int32_t, writable(n))
VALUE_GETTER(IsNodeImplemented, int32_t, effectiveAccess(n) != NI)
VALUE_GETTER(IsNodeAvailable, int32_t, effectiveAccess(n) != NI && effectiveAccess(n) != NA)
VALUE_GETTER(NODE_GetNodeMap, void*, n->map)
VALUE_GETTER(NODE_GetAlias, void*, nullptr)
VALUE_GETTER(NODE_GetCastAlias, void*, nullptr)
VALUE_GETTER(NODE_GetParentNum, size_t, n->parents.size())
VALUE_GETTER(NODE_GetPropertyNamesNum, size_t, properties(n).size())
VALUE_GETTER(NODE_SelectorIsSelector, int32_t, !n->selected.empty())
VALUE_GETTER(NODE_SelectorGetSelectedFeaturesNum, int64_t, (int64_t)n->selected.size())
VALUE_GETTER(NODE_SelectorGetSelectingFeaturesNum, int64_t, (int64_t)n->selecting.size())

API int32_t NODE_InvalidateNode(Node* n)
{
    CHECK_ARG(n);
    n->cacheValid = false;
    return OK;
}

API int32_t NODE_GetChildrenNum(Node* n, int32_t linkType, size_t* num)
{
    CHECK_ARG(n && num);
    *num = children(n, linkType).size();
    return OK;
}

API int32_t NODE_GetChildrenByIndex(Node* n, int32_t index, int32_t linkType, void** child)
{
    CHECK_ARG(n);
    return fromList(children(n, linkType), index, child, "NODE_GetChildrenByIndex");
}

API int32_t NODE_GetParentByIndex(Node* n, int32_t index, void** parent)
{
    CHECK_ARG(n);
    return fromList(n->parents, index, parent, "NODE_GetParentByIndex");
}

API int32_t NODE_SelectorGetSelectedFeatureByIndex(Node* n, int64_t index, void** feature)
{
    CHECK_ARG(n);
    return fromList(n->selected, index, feature, "NODE_SelectorGetSelectedFeatureByIndex");
}

API int32_t NODE_SelectorGetSelectingFeatureByIndex(Node* n, int64_t index, void** feature)
{
    CHECK_ARG(n);
    return fromList(n->selecting, index, feature, "NODE_SelectorGetSelectingFeatureByIndex");
}

API int32_t NODE_GetPropertyNameByIndex(Node* n, int32_t index, char* buf, size_t* pSize)
{
    CHECK_ARG(n);
    auto p = properties(n);
    CHECK(index >= 0 && index < (int32_t)p.size(), OUT_OF_RANGE, "NODE_GetPropertyNameByIndex: index " + std::to_string(index) + " is out of range");
    return copyText(p[index][0], buf, pSize);
}

API int32_t NODE_GetProperty(Node* n, const char* name, char* value, size_t* pSizeValue, char* attributes, size_t* pSizeAttributes)
{
    CHECK_ARG(n && name);
    for (auto& p : properties(n))
        if (p[0] == name) {
            int32_t result = copyText(p[1], value, pSizeValue);
            return result != OK ? result : copyText(p[2], attributes, pSizeAttributes);
        }
    return fail(PROPERTY, "Node '" + n->name + "' has no property '" + name + "'");
}

API int32_t NODE_ImposedAccessMode(Node* n, int32_t mode)
{
    CHECK_ARG(n);
    CHECK(mode >= NI && mode <= RW, INVALID_ARGUMENT, "NODE_ImposedAccessMode: " + std::to_string(mode) + " is not an access mode");
    n->imposedAccess = mode;
    return OK;
}

API int32_t NODE_ImposedVisibility(Node* n, int32_t visibility)
{
    CHECK_ARG(n);
    CHECK(visibility >= 0 && visibility <= 3, INVALID_ARGUMENT, "NODE_ImposedVisibility: " + std::to_string(visibility) + " is not a visibility");
    n->imposedVisibility = visibility;
    return OK;
}

API int32_t NODE_FromString(Node* n, const char* value)
{
    CHECK_ARG(n && value);
    return fromString(n, value);
}

API int32_t NODE_ToString(Node* n, char* buf, size_t* pSize)
{
    CHECK_ARG(n);
    std::string value;
    int32_t result = toString(n, value);
    return result != OK ? result : copyText(value, buf, pSize);
}

API int32_t NODE_RegisterCallback(Node* n, NodeCallback callback, void* context, void** hCallback)
{
    CHECK_ARG(n && callback && hCallback);
    auto* c = new std::pair<NodeCallback, void*>(callback, context);
    n->callbacks.push_back(c);
    *hCallback = c;
    return OK;
}

API int32_t NODE_DeregisterCallback(Node* n, void* hCallback)
{
    CHECK_ARG(n);
    auto it = std::find(n->callbacks.begin(), n->callbacks.end(), hCallback);
    CHECK(it != n->callbacks.end(), INVALID_ARGUMENT, "Node '" + n->name + "' has no such callback");
    delete *it;
    n->callbacks.erase(it);
    return OK;
}

// ---- typed values ----

API int32_t NODE_IntegerGetValue(Node* n, int64_t* v) { CHECK_ARG(n && v); TYPED(n, intfIInteger); READABLE(n); *v = n->i; return OK; }
API int32_t NODE_IntegerSetValue(Node* n, int64_t v) { CHECK_ARG(n); TYPED(n, intfIInteger); return setInteger(n, v); }
API int32_t NODE_IntegerGetMin(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = n->imin; return OK; }
API int32_t NODE_IntegerGetMax(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = intMax(n); return OK; }
API int32_t NODE_IntegerGetIncMode(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = 1; return OK; }   // fixedIncrement
API int32_t NODE_IntegerGetInc(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = n->inc; return OK; }
API int32_t NODE_IntegerValidValuesNum(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = 0; return OK; }   // no list increment
API int32_t NODE_IntegerGetValidValueByIndex(Node* n, int64_t index, int64_t*) { CHECK_ARG(n); return fail(OUT_OF_RANGE, n->name + " has no list of valid values"); }
API int32_t NODE_IntegerGetRepresentation(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = n->representation; return OK; }
API int32_t NODE_IntegerGetUnit(Node* n, char* buf, size_t* pSize) { CHECK_ARG(n); return copyText(n->unit, buf, pSize); }
API int32_t NODE_IntegerImposeMin(Node* n, int64_t v) { CHECK_ARG(n); n->imin = v; return OK; }
API int32_t NODE_IntegerImposeMax(Node* n, int64_t v) { CHECK_ARG(n); n->imax = v; return OK; }

API int32_t NODE_FloatGetValue(Node* n, double* v) { CHECK_ARG(n && v); TYPED(n, intfIFloat); READABLE(n); *v = floatValue(n); return OK; }
API int32_t NODE_FloatSetValue(Node* n, double v) { CHECK_ARG(n); TYPED(n, intfIFloat); return setFloat(n, v); }
API int32_t NODE_FloatGetMin(Node* n, double* v) { CHECK_ARG(n && v); *v = n->fmin; return OK; }
API int32_t NODE_FloatGetMax(Node* n, double* v) { CHECK_ARG(n && v); *v = n->fmax; return OK; }
API int32_t NODE_FloatHasInc(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = 0; return OK; }
API int32_t NODE_FloatGetIncMode(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = 0; return OK; }   // noIncrement
API int32_t NODE_FloatGetInc(Node* n, double* v) { CHECK_ARG(n && v); *v = 0; return OK; }
API int32_t NODE_FloatValidValuesNum(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = 0; return OK; }
API int32_t NODE_FloatGetValidValueByIndex(Node* n, int64_t, double*) { CHECK_ARG(n); return fail(OUT_OF_RANGE, n->name + " has no list of valid values"); }
API int32_t NODE_FloatGetRepresentation(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = n->representation; return OK; }
API int32_t NODE_FloatGetUnit(Node* n, char* buf, size_t* pSize) { CHECK_ARG(n); return copyText(n->unit, buf, pSize); }
API int32_t NODE_FloatGetDisplayNotation(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = n->notation; return OK; }
API int32_t NODE_FloatGetDisplayPrecision(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = n->precision; return OK; }
API int32_t NODE_FloatImposeMin(Node* n, double v) { CHECK_ARG(n); n->fmin = v; return OK; }
API int32_t NODE_FloatImposeMax(Node* n, double v) { CHECK_ARG(n); n->fmax = v; return OK; }

API int32_t NODE_BooleanGetValue(Node* n, int32_t* v) { CHECK_ARG(n && v); TYPED(n, intfIBoolean); READABLE(n); *v = (int32_t)n->i; return OK; }
API int32_t NODE_BooleanSetValue(Node* n, int32_t v) { CHECK_ARG(n); TYPED(n, intfIBoolean); return setBoolean(n, v != 0); }

API int32_t NODE_StringGetValue(Node* n, char* buf, size_t* pSize) { CHECK_ARG(n); TYPED(n, intfIString); READABLE(n); return copyText(n->s, buf, pSize); }
API int32_t NODE_StringSetValue(Node* n, const char* v) { CHECK_ARG(n && v); TYPED(n, intfIString); return setString(n, v); }
API int32_t NODE_StringGetMaxLength(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = n->maxLength; return OK; }

API int32_t NODE_RegisterSet(Node* n, const uint8_t* data, int64_t length) { CHECK_ARG(n); TYPED(n, intfIRegister); return setRegister(n, data, length); }
API int32_t NODE_RegisterGetLength(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = (int64_t)n->reg.size(); return OK; }
API int32_t NODE_RegisterGetAddress(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = n->address; return OK; }
API int32_t NODE_RegisterGet(Node* n, uint8_t* data, int64_t length)
{
    CHECK_ARG(n && data);
    TYPED(n, intfIRegister);
    READABLE(n);
    CHECK(length >= 0 && length <= (int64_t)n->reg.size(), OUT_OF_RANGE, n->name + ": the register holds " + std::to_string(n->reg.size()) + " bytes");
    std::copy(n->reg.begin(), n->reg.begin() + length, data);
    return OK;
}

API int32_t NODE_CommandExecute(Node* n) { CHECK_ARG(n); TYPED(n, intfICommand); return execute(n); }
API int32_t NODE_CommandIsDone(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = n->done; return OK; }

API int32_t NODE_CategoryGetFeaturesNum(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = (int64_t)n->features.size(); return OK; }
API int32_t NODE_CategoryGetFeatureByIndex(Node* n, int64_t index, void** f) { CHECK_ARG(n); return fromList(n->features, index, f, "NODE_CategoryGetFeatureByIndex"); }

API int32_t NODE_EnumEntryGetValue(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = n->i; return OK; }
API int32_t NODE_EnumEntryGetSymbolic(Node* n, char* buf, size_t* pSize) { CHECK_ARG(n); return copyText(n->s, buf, pSize); }
API int32_t NODE_EnumEntryGetNumericValue(Node* n, double* v) { CHECK_ARG(n && v); *v = n->f; return OK; }
API int32_t NODE_EnumEntryIsSelfClearing(Node* n, int32_t* v) { CHECK_ARG(n && v); *v = 0; return OK; }

API int32_t NODE_EnumerationGetSymbolicsNum(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = (int64_t)n->features.size(); return OK; }
API int32_t NODE_EnumerationGetEntriesNum(Node* n, int64_t* v) { CHECK_ARG(n && v); *v = (int64_t)n->features.size(); return OK; }
API int32_t NODE_EnumerationGetEntryByIndex(Node* n, int64_t index, void** e) { CHECK_ARG(n); return fromList(n->features, index, e, "NODE_EnumerationGetEntryByIndex"); }
API int32_t NODE_EnumerationSetIntValue(Node* n, int64_t v) { CHECK_ARG(n); TYPED(n, intfIEnumeration); return setEnumeration(n, v); }
API int32_t NODE_EnumerationGetIntValue(Node* n, int64_t* v) { CHECK_ARG(n && v); TYPED(n, intfIEnumeration); READABLE(n); *v = n->i; return OK; }
API int32_t NODE_EnumerationGetCurrentEntry(Node* n, void** e) { CHECK_ARG(n && e); TYPED(n, intfIEnumeration); READABLE(n); *e = currentEntry(n); return OK; }
API int32_t NODE_EnumerationGetSymbolicByIndex(Node* n, int64_t index, char* buf, size_t* pSize)
{
    CHECK_ARG(n);
    CHECK(index >= 0 && index < (int64_t)n->features.size(), OUT_OF_RANGE, "NODE_EnumerationGetSymbolicByIndex: index " + std::to_string(index) + " is out of range");
    return copyText(n->features[index]->s, buf, pSize);
}
API int32_t NODE_EnumerationGetEntryByName(Node* n, const char* name, void** e)
{
    CHECK_ARG(n && name && e);
    *e = nullptr;
    for (Node* entry : n->features)
        if (entry->s == name)
            *e = entry;
    return OK;
}
API int32_t NODE_EnumerationGetEntryByIntValue(Node* n, int64_t v, void** e)
{
    CHECK_ARG(n && e);
    *e = nullptr;
    for (Node* entry : n->features)
        if (entry->i == v)
            *e = entry;
    return OK;
}
