/*
 * Stand-in for the native OptiX 7 GPU renderer library dralariaSharpOptiX7, for running and testing the .NET side
 * (DralaRia.SharpOptiX.Dll7, OS.ApiCopyFromDevice) on machines without a GPU. It does no ray tracing:
 * - "device" memory is host memory; contexts, geometries, textures, materials and cameras are handles above 0,
 *   and an unknown handle fails the call (returns 0) with a message in err when err is given;
 * - what the .NET side hands in (scene variables, cameras, lights, materials, textures, geometry buffers) is kept
 *   and handed back: ApiDownloadGeometryBuffer returns the last upload of a buffer byte for byte;
 * - the output (readback mode: RGBA8/BGRA8 4 bytes, RGBA16/BGRA16 8 bytes, RGBA32/BGRA32 16 bytes a pixel),
 *   raw, albedo and normal (float4), hit position (float4: x, y, z, distance) and id (uint4) buffers are
 *   width * height pixels, row after row; buffer lengths are in bytes;
 * - a launch adds the minimum accumulation step to the accumulated frames up to the maximum frames and answers
 *   RT_SUCCESS (0) while accumulating, RT_ACCUM_DONE (1) on the launch that reaches the maximum and RT_NO_UPDATES (2)
 *   when nothing changed since; any change to the scene starts the accumulation again;
 * - a launch fills pixel (x, y) with the colour ((x + 0.5) / width, (y + 0.5) / height, 0.5, 1), the albedo with
 *   the same colour, the normals with 0, and marks every pixel as "nothing hit": hit position and distance 0,
 *   id (handle, type, primitive, vertex) all 0xFFFFFFFF.
 *
 * Build: gcc -shared -fPIC -O2 -o libdralariaSharpOptiX7.so dralariaSharpOptiX7.c -lm
 */
#include <math.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifndef M_PI
#define M_PI 3.14159265358979323846
#endif

#define ERR_LEN 256 /* the .NET side passes StringBuilder(256) or larger */
#define MAX_CONTEXTS 16
#define N_BUFFERS 16 /* geometry buffer kinds: GeometryBufferIndex 0..6 are used */
#define FLAG_CONST_SIZE (1u << 17)
#define NOTHING 0xFFFFFFFFu

#define RT_SUCCESS 0u
#define RT_ACCUM_DONE 1u
#define RT_NO_UPDATES 2u

typedef struct { float x, y; } float2;
typedef struct { float x, y, z; } float3;
typedef struct { float x, y, z, w; } float4;
typedef struct { uint32_t x, y, z, w; } uint4;

typedef struct
{
    void **items; /* handle h is items[h - 1]; NULL once deleted */
    uint32_t n, cap;
} table;

typedef struct
{
    char *name;
    int kind; /* 0 int, 1 uint, 2 uint2, 3 float, 4 float2, 5 float3 */
    uint32_t v[3];
} variable;

typedef struct
{
    char *ray_generation;
    uint32_t work_distribution;
    float3 eye, target, up;
    float fov, rxy, aperture_radius, aperture_fract, focal_scale, swirl, bokeh_vignette, chroma_l, chroma_t, blur;
    float2 cxy;
    int gimbal_lock;
} camera;

typedef struct
{
    uint32_t width, height, bits, channels, address_mode, filter_mode;
    void *data;
    size_t bytes;
} texture;

typedef struct
{
    uint32_t n_textures;
} material;

typedef struct
{
    uint32_t type, flags, material, displacement;
    float3 const_color;
    uint32_t elem[N_BUFFERS]; /* element size in bytes of each buffer kind */
    void *buf[N_BUFFERS];
    size_t bytes[N_BUFFERS];
} geometry;

typedef struct
{
    uint32_t id; /* 0: free slot */
    uint32_t width, height, mode;
    float *raw, *hit, *albedo, *normal;
    uint4 *ids;
    unsigned char *out, *out2;
    size_t out2_bytes;
    int save_albedo, save_normals;
    uint32_t frames;
    float noise_threshold;
    char *miss;
    variable *vars;
    uint32_t n_vars;
    table cameras, textures, materials, geometries;
    uint32_t current_camera, n_lights, postproc;
    uint32_t tex_gray, tex_red, tex_green, tex_blue, tex_add, tex_mul, tex_background;
} context;

static context contexts[MAX_CONTEXTS];
static uint32_t next_context = 1;

/* ------------------------------------------------------------------ helpers */

static void set_err(char *err, const char *fmt, ...)
{
    if (err)
    {
        va_list ap;
        va_start(ap, fmt);
        vsnprintf(err, ERR_LEN, fmt, ap);
        va_end(ap);
    }
}

static char *dup_str(const char *s)
{
    return s ? strdup(s) : NULL;
}

static uint32_t table_add(table *t, void *p)
{
    if (t->n == t->cap)
    {
        uint32_t cap = t->cap ? 2 * t->cap : 8;
        void **items = realloc(t->items, cap * sizeof(void *));
        if (!items)
            return 0;
        t->items = items;
        t->cap = cap;
    }
    t->items[t->n++] = p;
    return t->n;
}

static void *table_get(const table *t, uint32_t h)
{
    return (h > 0 && h <= t->n) ? t->items[h - 1] : NULL;
}

static context *get_context(uint32_t id, char *err)
{
    if (id > 0)
        for (int i = 0; i < MAX_CONTEXTS; i++)
            if (contexts[i].id == id)
                return &contexts[i];
    set_err(err, "Context %u not found.", id);
    return NULL;
}

static geometry *get_geometry(context *c, uint32_t h, char *err)
{
    geometry *g = table_get(&c->geometries, h);
    if (!g)
        set_err(err, "Geometry %u not found.", h);
    return g;
}

static texture *get_texture(context *c, uint32_t h, char *err)
{
    texture *t = table_get(&c->textures, h);
    if (!t)
        set_err(err, "Texture %u not found.", h);
    return t;
}

static camera *get_camera(context *c, uint32_t h, char *err)
{
    camera *cam = table_get(&c->cameras, h);
    if (!cam)
        set_err(err, "Camera %u not found.", h);
    return cam;
}

static int textures_known(context *c, const uint32_t *h, uint32_t n, char *err)
{
    for (uint32_t i = 0; i < n; i++)
        if (!get_texture(c, h[i], err))
            return 0;
    return 1;
}

static size_t channel_bytes(uint32_t mode)
{
    return (mode == 3 || mode == 4) ? 2 : (mode == 5 || mode == 6) ? 4 : 1; /* Unknown (0) reads as RGBA8 */
}

static size_t n_pixels(const context *c)
{
    return (size_t)c->width * c->height;
}

/* raw float4 pixels to the layout of a readback mode */
static void convert(const context *c, uint32_t mode, unsigned char *dst)
{
    int bgr = (mode == 2 || mode == 4 || mode == 6);
    size_t n = n_pixels(c), cb = channel_bytes(mode);
    for (size_t i = 0; i < n; i++)
    {
        const float *p = c->raw + 4 * i;
        float v[4] = { bgr ? p[2] : p[0], p[1], bgr ? p[0] : p[2], p[3] };
        for (int k = 0; k < 4; k++)
        {
            float s = v[k] < 0.0f ? 0.0f : (v[k] > 1.0f ? 1.0f : v[k]);
            if (cb == 1)
                dst[4 * i + k] = (unsigned char)(s * 255.0f + 0.5f);
            else if (cb == 2)
                ((uint16_t *)dst)[4 * i + k] = (uint16_t)(s * 65535.0f + 0.5f);
            else
                ((float *)dst)[4 * i + k] = v[k];
        }
    }
}

static void free_aux(context *c)
{
    free(c->albedo);
    free(c->normal);
    c->albedo = c->normal = NULL;
}

static int alloc_buffers(context *c)
{
    size_t n = n_pixels(c);
    free(c->raw); free(c->hit); free(c->ids); free(c->out); free(c->out2); free_aux(c);
    c->out2 = NULL;
    c->out2_bytes = 0;
    c->raw = calloc(4 * n, sizeof(float));
    c->hit = calloc(4 * n, sizeof(float));
    c->ids = malloc(n * sizeof(uint4));
    c->out = calloc(4 * n, channel_bytes(c->mode));
    if (c->save_albedo)
        c->albedo = calloc(4 * n, sizeof(float));
    if (c->save_normals)
        c->normal = calloc(4 * n, sizeof(float));
    if (!c->raw || !c->hit || !c->ids || !c->out || (c->save_albedo && !c->albedo) || (c->save_normals && !c->normal))
        return 0;
    memset(c->ids, 0xFF, n * sizeof(uint4));
    c->frames = 0;
    return 1;
}

static void render(context *c)
{
    for (uint32_t y = 0; y < c->height; y++)
        for (uint32_t x = 0; x < c->width; x++)
        {
            size_t i = (size_t)y * c->width + x;
            float *p = c->raw + 4 * i;
            p[0] = (x + 0.5f) / c->width;
            p[1] = (y + 0.5f) / c->height;
            p[2] = 0.5f;
            p[3] = 1.0f;
            if (c->albedo)
                memcpy(c->albedo + 4 * i, p, 4 * sizeof(float));
        }
    if (c->normal)
        memset(c->normal, 0, 4 * n_pixels(c) * sizeof(float));
    memset(c->hit, 0, 4 * n_pixels(c) * sizeof(float));
    memset(c->ids, 0xFF, n_pixels(c) * sizeof(uint4));
    convert(c, c->mode, c->out);
}

static uint32_t changed(context *c)
{
    c->frames = 0;
    return 1;
}

static void free_geometry(geometry *g)
{
    if (g)
        for (int k = 0; k < N_BUFFERS; k++)
            free(g->buf[k]);
    free(g);
}

static void free_context(context *c)
{
    for (uint32_t i = 0; i < c->cameras.n; i++)
    {
        camera *cam = c->cameras.items[i];
        if (cam)
            free(cam->ray_generation);
        free(cam);
    }
    for (uint32_t i = 0; i < c->textures.n; i++)
    {
        texture *t = c->textures.items[i];
        if (t)
            free(t->data);
        free(t);
    }
    for (uint32_t i = 0; i < c->materials.n; i++)
        free(c->materials.items[i]);
    for (uint32_t i = 0; i < c->geometries.n; i++)
        free_geometry(c->geometries.items[i]);
    free(c->cameras.items); free(c->textures.items); free(c->materials.items); free(c->geometries.items);
    for (uint32_t i = 0; i < c->n_vars; i++)
        free(c->vars[i].name);
    free(c->vars);
    free(c->miss);
    free(c->raw); free(c->hit); free(c->ids); free(c->out); free(c->out2); free_aux(c);
    memset(c, 0, sizeof(*c));
}

static uint32_t set_var(context *c, const char *name, int kind, uint32_t a, uint32_t b, uint32_t d, char *err)
{
    if (!name)
    {
        set_err(err, "Variable name is missing.");
        return 0;
    }
    variable *v = NULL;
    for (uint32_t i = 0; i < c->n_vars && !v; i++)
        if (strcmp(c->vars[i].name, name) == 0)
            v = &c->vars[i];
    if (!v)
    {
        variable *vars = realloc(c->vars, (c->n_vars + 1) * sizeof(variable));
        if (!vars)
            return 0;
        c->vars = vars;
        v = &c->vars[c->n_vars++];
        v->name = strdup(name);
    }
    v->kind = kind;
    v->v[0] = a;
    v->v[1] = b;
    v->v[2] = d;
    return changed(c);
}

static uint32_t f2u(float f)
{
    uint32_t u;
    memcpy(&u, &f, sizeof(u));
    return u;
}

static float3 v3(float x, float y, float z) { float3 r = { x, y, z }; return r; }
static float3 add3(float3 a, float3 b) { return v3(a.x + b.x, a.y + b.y, a.z + b.z); }
static float3 sub3(float3 a, float3 b) { return v3(a.x - b.x, a.y - b.y, a.z - b.z); }
static float3 mul3(float3 a, float s) { return v3(a.x * s, a.y * s, a.z * s); }
static float dot3(float3 a, float3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static float3 cross3(float3 a, float3 b) { return v3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }

static float3 norm3(float3 a)
{
    float l = sqrtf(dot3(a, a));
    return l > 0.0f ? mul3(a, 1.0f / l) : v3(0.0f, 0.0f, 0.0f);
}

/* v turned by angle a (radians, right-handed) about the unit axis k */
static float3 rotate3(float3 v, float3 k, float a)
{
    float c = cosf(a), s = sinf(a);
    return add3(add3(mul3(v, c), mul3(cross3(k, v), s)), mul3(k, dot3(k, v) * (1.0f - c)));
}

/* turns *p about the fixed point o: by pi * dx / width about the up vector, then by pi * dy / height about the
   camera right vector (normalized (target - eye) x up), which also turns the up vector */
static void orbit(context *c, camera *cam, float3 *p, float3 o, float dx, float dy)
{
    float ax = (float)M_PI * dx / c->width, ay = (float)M_PI * dy / c->height;
    float3 up = norm3(cam->up);
    float3 v = sub3(*p, o);
    if (dot3(up, up) > 0.0f)
        v = rotate3(v, up, ax);
    *p = add3(o, v);
    float3 right = norm3(cross3(sub3(cam->target, cam->eye), cam->up));
    if (dot3(right, right) > 0.0f)
    {
        *p = add3(o, rotate3(v, right, ay));
        cam->up = rotate3(cam->up, right, ay);
    }
}

static int upload(context *c, geometry *g, uint32_t kind, uint32_t count, const void *src, char *err)
{
    if (kind >= N_BUFFERS)
    {
        set_err(err, "Geometry buffer %u not supported.", kind);
        return 0;
    }
    if ((g->flags & FLAG_CONST_SIZE) && kind > 1 && count > 1)
        count = 1; /* constant size: one U/V/W vector or radius */
    size_t bytes = (size_t)count * g->elem[kind];
    if (bytes == 0)
    {
        free(g->buf[kind]);
        g->buf[kind] = NULL;
        g->bytes[kind] = 0;
        changed(c);
        return 1;
    }
    void *p = realloc(g->buf[kind], bytes);
    if (!p)
    {
        set_err(err, "Out of memory.");
        return 0;
    }
    if (src)
        memcpy(p, src, bytes);
    else
        memset(p, 0, bytes);
    g->buf[kind] = p;
    g->bytes[kind] = bytes;
    changed(c);
    return 1;
}

static int setup_geometry(context *c, uint32_t type, uint32_t flags, const uint32_t *types, const uint32_t *sizes,
                          uint32_t n, uint32_t mat, char *err)
{
    if (!table_get(&c->materials, mat))
    {
        set_err(err, "Material %u not found.", mat);
        return 0;
    }
    geometry *g = calloc(1, sizeof(geometry));
    if (!g)
        return 0;
    g->type = type;
    g->flags = flags;
    g->material = mat;
    g->const_color = v3(-1.0f, -1.0f, -1.0f);
    for (int k = 0; k < N_BUFFERS; k++)
        g->elem[k] = 12;
    for (uint32_t i = 0; i < n; i++)
        if (types[i] < N_BUFFERS)
            g->elem[types[i]] = sizes[i];
    changed(c);
    return (int)table_add(&c->geometries, g);
}

/* hands out a buffer of the context: NULL and length 0 when it is not kept (albedo, normals) */
static uint32_t get_buffer(void *data, size_t bytes, void **ptr, uint32_t *length)
{
    *ptr = data;
    *length = data ? (uint32_t)bytes : 0;
    return 1;
}

/* ------------------------------------------------------------------ library setup */

int ApiGetDeviceCount(void)
{
    return 1;
}

int ApiGpuArchitecture(uint32_t ordinal)
{
    return ordinal == 0 ? 860 : 0; /* the one stand-in device: compute_86 */
}

uint32_t ApiSetupGpuArchitecture(const char *arch)
{
    return arch ? 1 : 0;
}

uint32_t ApiSetupIncludeDir(const char *dir)
{
    return dir ? 1 : 0;
}

uint32_t ApiSetupLibraryDir(const char *dir)
{
    return dir ? 1 : 0;
}

uint32_t ApiCopyFromDevice(void *dst, const void *src, uint64_t length, char *err)
{
    if (length > 0 && (!dst || !src))
    {
        set_err(err, "Null pointer.");
        return 0;
    }
    if (length > 0)
        memcpy(dst, src, length);
    return 1;
}

/* ------------------------------------------------------------------ context */

uint32_t ApiCreatePathTracer(uint32_t width, uint32_t height, uint32_t readback_mode,
                             const char **int_names, const int32_t *int_values, uint32_t n_int,
                             const char **uint_names, const uint32_t *uint_values, uint32_t n_uint,
                             const char **uint2_names, const uint32_t *uint2_values, uint32_t n_uint2,
                             const char **float_names, const float *float_values, uint32_t n_float,
                             const char **float2_names, const float *float2_values, uint32_t n_float2,
                             const char **float3_names, const float *float3_values, uint32_t n_float3,
                             const uint32_t *devices, uint32_t n_devices, int32_t log_level, char *err)
{
    (void)devices; (void)n_devices; (void)log_level;
    if (width == 0 || height == 0 || readback_mode > 6)
    {
        set_err(err, "Invalid output size %ux%u or readback mode %u.", width, height, readback_mode);
        return 0;
    }
    context *c = NULL;
    for (int i = 0; i < MAX_CONTEXTS && !c; i++)
        if (contexts[i].id == 0)
            c = &contexts[i];
    if (!c)
    {
        set_err(err, "Too many contexts (at most %d).", MAX_CONTEXTS);
        return 0;
    }
    memset(c, 0, sizeof(*c));
    c->width = width;
    c->height = height;
    c->mode = readback_mode;
    if (!alloc_buffers(c))
    {
        free_context(c);
        set_err(err, "Out of memory.");
        return 0;
    }
    for (uint32_t i = 0; i < n_int; i++)
        set_var(c, int_names[i], 0, (uint32_t)int_values[i], 0, 0, err);
    for (uint32_t i = 0; i < n_uint; i++)
        set_var(c, uint_names[i], 1, uint_values[i], 0, 0, err);
    for (uint32_t i = 0; i < n_uint2; i++)
        set_var(c, uint2_names[i], 2, uint2_values[2 * i], uint2_values[2 * i + 1], 0, err);
    for (uint32_t i = 0; i < n_float; i++)
        set_var(c, float_names[i], 3, f2u(float_values[i]), 0, 0, err);
    for (uint32_t i = 0; i < n_float2; i++)
        set_var(c, float2_names[i], 4, f2u(float2_values[2 * i]), f2u(float2_values[2 * i + 1]), 0, err);
    for (uint32_t i = 0; i < n_float3; i++)
        set_var(c, float3_names[i], 5, f2u(float3_values[3 * i]), f2u(float3_values[3 * i + 1]),
                f2u(float3_values[3 * i + 2]), err);
    c->id = next_context++;
    return c->id;
}

uint32_t ApiDestroyPathTracer(uint32_t context_id, char *err)
{
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    free_context(c);
    return 1;
}

int ApiOutputCudaOrdinal(uint32_t context_id)
{
    return get_context(context_id, NULL) ? 0 : -1;
}

int64_t ApiReadbackCudaPtr(uint32_t context_id, char *err)
{
    context *c = get_context(context_id, err);
    return c ? (int64_t)(intptr_t)c->out : 0;
}

uint32_t ApiSetReadbackMode(uint32_t context_id, uint32_t mode)
{
    context *c = get_context(context_id, NULL);
    if (!c || mode < 1 || mode > 6)
        return 0;
    unsigned char *out = calloc(4 * n_pixels(c), channel_bytes(mode));
    if (!out)
        return 0;
    free(c->out);
    c->out = out;
    c->mode = mode;
    convert(c, mode, c->out);
    return 1;
}

uint32_t ApiResize(uint32_t context_id, uint32_t width, uint32_t height, char *err)
{
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    if (width == 0 || height == 0)
    {
        set_err(err, "Invalid output size %ux%u.", width, height);
        return 0;
    }
    c->width = width;
    c->height = height;
    if (!alloc_buffers(c))
    {
        set_err(err, "Out of memory.");
        return 0;
    }
    return changed(c);
}

uint32_t ApiSetMissProgram(uint32_t context_id, const char *program, char *err)
{
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    if (!program || !*program)
    {
        set_err(err, "Miss program is missing.");
        return 0;
    }
    free(c->miss);
    c->miss = dup_str(program);
    return changed(c);
}

uint32_t ApiAddPostprocessing(uint32_t context_id, uint32_t algorithm)
{
    context *c = get_context(context_id, NULL);
    if (!c)
        return 0;
    c->postproc |= 1u << (algorithm & 31);
    return changed(c);
}

uint32_t ApiSetNoiseThreshold(uint32_t context_id, float threshold, char *err)
{
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    c->noise_threshold = threshold;
    return changed(c);
}

static uint32_t set_aux(uint32_t context_id, int state, int normals)
{
    context *c = get_context(context_id, NULL);
    if (!c)
        return 0;
    float **buf = normals ? &c->normal : &c->albedo;
    if (normals)
        c->save_normals = state;
    else
        c->save_albedo = state;
    free(*buf);
    *buf = state ? calloc(4 * n_pixels(c), sizeof(float)) : NULL;
    if (state && !*buf)
        return 0;
    return changed(c);
}

uint32_t ApiSetSaveAlbedoState(uint32_t context_id, int state)
{
    return set_aux(context_id, state, 0);
}

uint32_t ApiSetSaveNormalsState(uint32_t context_id, int state)
{
    return set_aux(context_id, state, 1);
}

/* ------------------------------------------------------------------ scene variables */

uint32_t ApiSetInt(uint32_t context_id, const char *name, int32_t x, char *err)
{
    context *c = get_context(context_id, err);
    return c ? set_var(c, name, 0, (uint32_t)x, 0, 0, err) : 0;
}

uint32_t ApiSetUInt(uint32_t context_id, const char *name, uint32_t x, char *err)
{
    context *c = get_context(context_id, err);
    return c ? set_var(c, name, 1, x, 0, 0, err) : 0;
}

uint32_t ApiSetUInt2(uint32_t context_id, const char *name, uint32_t x, uint32_t y, char *err)
{
    context *c = get_context(context_id, err);
    return c ? set_var(c, name, 2, x, y, 0, err) : 0;
}

uint32_t ApiSetFloat(uint32_t context_id, const char *name, float x, char *err)
{
    context *c = get_context(context_id, err);
    return c ? set_var(c, name, 3, f2u(x), 0, 0, err) : 0;
}

uint32_t ApiSetFloat2(uint32_t context_id, const char *name, float x, float y, char *err)
{
    context *c = get_context(context_id, err);
    return c ? set_var(c, name, 4, f2u(x), f2u(y), 0, err) : 0;
}

uint32_t ApiSetFloat3(uint32_t context_id, const char *name, float x, float y, float z, char *err)
{
    context *c = get_context(context_id, err);
    return c ? set_var(c, name, 5, f2u(x), f2u(y), f2u(z), err) : 0;
}

/* ------------------------------------------------------------------ launch */

uint32_t ApiLaunch(uint32_t context_id, uint32_t min_step, uint32_t max_frames, char *err)
{
    context *c = get_context(context_id, err);
    if (!c)
        return 0x103; /* RT_ERROR_LAUNCH_FAILED */
    if (c->frames >= max_frames)
        return RT_NO_UPDATES;
    c->frames += min_step > 0 ? min_step : 1;
    if (c->frames > max_frames)
        c->frames = max_frames;
    render(c);
    return c->frames >= max_frames ? RT_ACCUM_DONE : RT_SUCCESS;
}

int ApiBreakLaunch(uint32_t context_id)
{
    return get_context(context_id, NULL) ? 1 : 0;
}

float ApiGetCurrentNoise(uint32_t context_id)
{
    context *c = get_context(context_id, NULL);
    if (!c)
        return -1.0f;
    return c->frames > 0 ? 1.0f / sqrtf((float)c->frames) : 1.0f;
}

uint32_t ApiIsAccumulationDone(uint32_t context_id, uint32_t max_frames)
{
    context *c = get_context(context_id, NULL);
    return (c && c->frames >= max_frames) ? 1 : 0;
}

uint32_t ApiClearAccumulation(uint32_t context_id)
{
    context *c = get_context(context_id, NULL);
    return c ? changed(c) : 0;
}

/* ------------------------------------------------------------------ output buffers */

uint32_t ApiGetOutputBuffer(uint32_t context_id, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    return c ? get_buffer(c->out, 4 * n_pixels(c) * channel_bytes(c->mode), ptr, length) : 0;
}

uint32_t ApiGetOutputBuffer2(uint32_t context_id, uint32_t mode, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    if (mode > 6)
    {
        set_err(err, "Readback mode %u not supported.", mode);
        return 0;
    }
    size_t bytes = 4 * n_pixels(c) * channel_bytes(mode);
    if (bytes != c->out2_bytes)
    {
        free(c->out2);
        c->out2 = malloc(bytes);
        c->out2_bytes = c->out2 ? bytes : 0;
    }
    if (!c->out2)
    {
        set_err(err, "Out of memory.");
        return 0;
    }
    convert(c, mode, c->out2);
    return get_buffer(c->out2, bytes, ptr, length);
}

uint32_t ApiGetRawOutputBuffer(uint32_t context_id, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    return c ? get_buffer(c->raw, n_pixels(c) * sizeof(float4), ptr, length) : 0;
}

uint32_t ApiGetHitPosBuffer(uint32_t context_id, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    return c ? get_buffer(c->hit, n_pixels(c) * sizeof(float4), ptr, length) : 0;
}

uint32_t ApiGetIdBuffer(uint32_t context_id, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    return c ? get_buffer(c->ids, n_pixels(c) * sizeof(uint4), ptr, length) : 0;
}

uint32_t ApiGetAlbedoBuffer(uint32_t context_id, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    return c ? get_buffer(c->albedo, n_pixels(c) * sizeof(float4), ptr, length) : 0;
}

uint32_t ApiGetNormalBuffer(uint32_t context_id, void **ptr, uint32_t *length, char *err)
{
    context *c = get_context(context_id, err);
    return c ? get_buffer(c->normal, n_pixels(c) * sizeof(float4), ptr, length) : 0;
}

uint32_t ApiReadGeomIdAtPoint(uint32_t context_id, uint32_t x, uint32_t y, uint4 *id)
{
    context *c = get_context(context_id, NULL);
    if (!c || !id || x >= c->width || y >= c->height)
        return 0;
    *id = c->ids[(size_t)y * c->width + x];
    return 1;
}

uint32_t ApiReadHitPosAtPoint(uint32_t context_id, uint32_t x, uint32_t y, float4 *hit)
{
    context *c = get_context(context_id, NULL);
    if (!c || !hit || x >= c->width || y >= c->height)
        return 0;
    memcpy(hit, c->hit + 4 * ((size_t)y * c->width + x), sizeof(float4));
    return 1;
}

/* ------------------------------------------------------------------ post-processing and background textures */

static uint32_t set_context_texture(uint32_t context_id, uint32_t tex, size_t offset)
{
    context *c = get_context(context_id, NULL);
    if (!c || !get_texture(c, tex, NULL))
        return 0;
    *(uint32_t *)((char *)c + offset) = tex;
    return changed(c);
}

uint32_t ApiSetPostprocTonemapGrayTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_gray)); }
uint32_t ApiSetPostprocTonemapRedTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_red)); }
uint32_t ApiSetPostprocTonemapGreenTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_green)); }
uint32_t ApiSetPostprocTonemapBlueTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_blue)); }
uint32_t ApiSetPostprocAddTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_add)); }
uint32_t ApiSetPostprocMulTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_mul)); }
uint32_t ApiSetBackgroundTexture(uint32_t c, uint32_t t) { return set_context_texture(c, t, offsetof(context, tex_background)); }

/* ------------------------------------------------------------------ lights */

uint32_t ApiSetupLights(uint32_t context_id, const void *lights, uint32_t count)
{
    context *c = get_context(context_id, NULL);
    if (!c || (count > 0 && !lights))
        return 0;
    c->n_lights = count;
    return changed(c);
}

/* ------------------------------------------------------------------ cameras */

uint32_t ApiSetupCamera(uint32_t context_id, const char *ray_generation, uint32_t work_distribution,
                        float3 eye, float3 target, float3 up, float fov, float rxy, float2 cxy,
                        float aperture_radius, float aperture_fract, float focal_scale, float swirl,
                        float bokeh_vignette, float chroma_l, float chroma_t, float blur, int gimbal_lock,
                        const uint32_t *textures, uint32_t n_textures)
{
    context *c = get_context(context_id, NULL);
    if (!c || !textures_known(c, textures, n_textures, NULL))
        return 0;
    camera *cam = calloc(1, sizeof(camera));
    if (!cam)
        return 0;
    cam->ray_generation = dup_str(ray_generation);
    cam->work_distribution = work_distribution;
    cam->eye = eye;
    cam->target = target;
    cam->up = up;
    cam->fov = fov;
    cam->rxy = rxy;
    cam->cxy = cxy;
    cam->aperture_radius = aperture_radius;
    cam->aperture_fract = aperture_fract;
    cam->focal_scale = focal_scale;
    cam->swirl = swirl;
    cam->bokeh_vignette = bokeh_vignette;
    cam->chroma_l = chroma_l;
    cam->chroma_t = chroma_t;
    cam->blur = blur;
    cam->gimbal_lock = gimbal_lock;
    changed(c);
    return table_add(&c->cameras, cam);
}

uint32_t ApiSetCurrentCamera(uint32_t context_id, uint32_t cam, char *err)
{
    context *c = get_context(context_id, err);
    if (!c || !get_camera(c, cam, err))
        return 0;
    c->current_camera = cam;
    return changed(c);
}

uint32_t ApiUpdateCamera(uint32_t context_id)
{
    context *c = get_context(context_id, NULL);
    return c ? changed(c) : 0;
}

/* looks up the camera, or returns 0 from the calling entry point */
#define CAMERA(cam)                                          \
    context *c = get_context(context_id, NULL);              \
    camera *cam = c ? get_camera(c, camera_id, NULL) : NULL; \
    if (!cam)                                                \
        return 0;

uint32_t ApiSetCameraEye(uint32_t context_id, uint32_t camera_id, float3 eye, int update)
{
    CAMERA(cam) (void)update; cam->eye = eye; return changed(c);
}

uint32_t ApiSetCameraTarget(uint32_t context_id, uint32_t camera_id, float3 target, int update)
{
    CAMERA(cam) (void)update; cam->target = target; return changed(c);
}

uint32_t ApiSetCameraUp(uint32_t context_id, uint32_t camera_id, float3 up, int update)
{
    CAMERA(cam) (void)update; cam->up = up; return changed(c);
}

uint32_t ApiGetCameraEye(uint32_t context_id, uint32_t camera_id, float3 *eye)
{
    CAMERA(cam) if (!eye) return 0; *eye = cam->eye; return 1;
}

uint32_t ApiGetCameraTarget(uint32_t context_id, uint32_t camera_id, float3 *target)
{
    CAMERA(cam) if (!target) return 0; *target = cam->target; return 1;
}

uint32_t ApiGetCameraUp(uint32_t context_id, uint32_t camera_id, float3 *up)
{
    CAMERA(cam) if (!up) return 0; *up = cam->up; return 1;
}

/* dx, dy: mouse drag in pixels; the eye turns about the target (see orbit) */
uint32_t ApiRotateCameraEye(uint32_t context_id, uint32_t camera_id, float dx, float dy, int update)
{
    CAMERA(cam) (void)update; orbit(c, cam, &cam->eye, cam->target, dx, dy); return changed(c);
}

/* dx, dy: mouse drag in pixels; the target turns about the eye (see orbit) */
uint32_t ApiRotateCameraTarget(uint32_t context_id, uint32_t camera_id, float dx, float dy, int update)
{
    CAMERA(cam) (void)update; orbit(c, cam, &cam->target, cam->eye, dx, dy); return changed(c);
}

uint32_t ApiSetCameraFocus(uint32_t context_id, uint32_t camera_id, float v, int update)
{
    CAMERA(cam) (void)update; cam->focal_scale = v; return changed(c);
}

uint32_t ApiSetCameraAperture(uint32_t context_id, uint32_t camera_id, float v, int update)
{
    CAMERA(cam) (void)update; cam->aperture_radius = v; return changed(c);
}

uint32_t ApiSetCameraSwirl(uint32_t context_id, uint32_t camera_id, float v, int update)
{
    CAMERA(cam) (void)update; cam->swirl = v; return changed(c);
}

uint32_t ApiSetCameraBokehVignette(uint32_t context_id, uint32_t camera_id, float v, int update)
{
    CAMERA(cam) (void)update; cam->bokeh_vignette = v; return changed(c);
}

uint32_t ApiSetCameraFov(uint32_t context_id, uint32_t camera_id, float v, int update)
{
    CAMERA(cam) (void)update; cam->fov = v; return changed(c);
}

uint32_t ApiSetCameraRxy(uint32_t context_id, uint32_t camera_id, float v, int update)
{
    CAMERA(cam) (void)update; cam->rxy = v; return changed(c);
}

uint32_t ApiSetCameraCxy(uint32_t context_id, uint32_t camera_id, float2 v, int update)
{
    CAMERA(cam) (void)update; cam->cxy = v; return changed(c);
}

uint32_t ApiSetCameraGLock(uint32_t context_id, uint32_t camera_id, int state)
{
    CAMERA(cam) cam->gimbal_lock = state; return changed(c);
}

/* ------------------------------------------------------------------ textures */

static int texture_data(texture *t, uint32_t width, uint32_t height, const void *data, char *err)
{
    size_t bytes = (size_t)width * height * t->channels * (t->bits / 8);
    void *p = realloc(t->data, bytes ? bytes : 1);
    if (!p)
    {
        set_err(err, "Out of memory.");
        return 0;
    }
    if (data)
        memcpy(p, data, bytes);
    else
        memset(p, 0, bytes);
    t->data = p;
    t->bytes = bytes;
    t->width = width;
    t->height = height;
    return 1;
}

uint32_t ApiSetupTexture(uint32_t context_id, uint32_t width, uint32_t height, uint32_t bits, uint32_t channels,
                         uint32_t address_mode, uint32_t filter_mode, const void *data, int is_gpu, char *err)
{
    (void)is_gpu; /* "device" memory is host memory */
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    texture *t = calloc(1, sizeof(texture));
    if (!t)
        return 0;
    t->bits = bits;
    t->channels = channels;
    t->address_mode = address_mode;
    t->filter_mode = filter_mode;
    if (!texture_data(t, width, height, data, err))
    {
        free(t);
        return 0;
    }
    changed(c);
    return table_add(&c->textures, t);
}

uint32_t ApiUpdateTexture(uint32_t context_id, uint32_t tex, uint32_t width, uint32_t height, const void *data,
                          int is_gpu, char *err)
{
    (void)is_gpu;
    context *c = get_context(context_id, err);
    texture *t = c ? get_texture(c, tex, err) : NULL;
    if (!t || !texture_data(t, width, height, data, err))
        return 0;
    return changed(c);
}

/* ------------------------------------------------------------------ materials */

static int material_textures(context *c, const uint32_t *ct, uint32_t nc, const uint32_t *rt, uint32_t nr,
                             const uint32_t *mt, uint32_t nm, const uint32_t *nt, uint32_t nn, char *err)
{
    return textures_known(c, ct, nc, err) && textures_known(c, rt, nr, err) &&
           textures_known(c, mt, nm, err) && textures_known(c, nt, nn, err);
}

uint32_t ApiSetupMaterial(uint32_t context_id, const char *radiance, const char *occlusion,
                          const char **uint_names, const uint32_t *uint_values, uint32_t n_uint,
                          const char **float_names, const float *float_values, uint32_t n_float,
                          const char **float3_names, const float3 *float3_values, uint32_t n_float3,
                          const char **float4_names, const float4 *float4_values, uint32_t n_float4,
                          const uint32_t *ct, uint32_t nc, const uint32_t *rt, uint32_t nr,
                          const uint32_t *mt, uint32_t nm, const uint32_t *nt, uint32_t nn, uint32_t n_textures,
                          char *err)
{
    (void)radiance; (void)occlusion; (void)uint_names; (void)uint_values; (void)n_uint; (void)float_names;
    (void)float_values; (void)n_float; (void)float3_names; (void)float3_values; (void)n_float3;
    (void)float4_names; (void)float4_values; (void)n_float4;
    context *c = get_context(context_id, err);
    if (!c || !material_textures(c, ct, nc, rt, nr, mt, nm, nt, nn, err))
        return 0;
    material *m = calloc(1, sizeof(material));
    if (!m)
        return 0;
    m->n_textures = n_textures;
    changed(c);
    return table_add(&c->materials, m);
}

int ApiUpdateMaterial(uint32_t context_id, uint32_t mat,
                      const char **uint_names, const uint32_t *uint_values, uint32_t n_uint,
                      const char **float_names, const float *float_values, uint32_t n_float,
                      const char **float3_names, const float3 *float3_values, uint32_t n_float3,
                      const char **float4_names, const float4 *float4_values, uint32_t n_float4,
                      const uint32_t *ct, uint32_t nc, const uint32_t *rt, uint32_t nr,
                      const uint32_t *mt, uint32_t nm, const uint32_t *nt, uint32_t nn, uint32_t n_textures,
                      char *err)
{
    (void)uint_names; (void)uint_values; (void)n_uint; (void)float_names; (void)float_values; (void)n_float;
    (void)float3_names; (void)float3_values; (void)n_float3; (void)float4_names; (void)float4_values;
    (void)n_float4;
    context *c = get_context(context_id, err);
    if (!c)
        return 0;
    material *m = table_get(&c->materials, mat);
    if (!m)
    {
        set_err(err, "Material %u not found.", mat);
        return 0;
    }
    if (!material_textures(c, ct, nc, rt, nr, mt, nm, nt, nn, err))
        return 0;
    m->n_textures = n_textures;
    return (int)changed(c);
}

/* ------------------------------------------------------------------ geometry */

int ApiSetupPrimitivesGeometry(uint32_t context_id, uint32_t type, uint32_t flags, const char *isec_program,
                               const uint32_t *types, const uint32_t *sizes, uint32_t n, uint32_t mat, char *err)
{
    (void)isec_program;
    context *c = get_context(context_id, err);
    return c ? setup_geometry(c, type, flags, types, sizes, n, mat, err) : 0;
}

int ApiSetupTrianglesGeometry(uint32_t context_id, uint32_t type, uint32_t flags, const uint32_t *types,
                              const uint32_t *sizes, uint32_t n, uint32_t mat, char *err)
{
    context *c = get_context(context_id, err);
    return c ? setup_geometry(c, type, flags, types, sizes, n, mat, err) : 0;
}

int ApiSetupBSplinesGeometry(uint32_t context_id, int32_t type, uint32_t flags, const uint32_t *types,
                             const uint32_t *sizes, uint32_t n, uint32_t mat, char *err)
{
    context *c = get_context(context_id, err);
    return c ? setup_geometry(c, (uint32_t)type, flags, types, sizes, n, mat, err) : 0;
}

uint32_t ApiSetupGeometryMaterial(uint32_t context_id, uint32_t geom, uint32_t mat)
{
    context *c = get_context(context_id, NULL);
    geometry *g = c ? get_geometry(c, geom, NULL) : NULL;
    if (!g || !table_get(&c->materials, mat))
        return 0;
    g->material = mat;
    return changed(c);
}

uint32_t ApiSetupDisplacementTexture(uint32_t context_id, uint32_t geom, uint32_t tex)
{
    context *c = get_context(context_id, NULL);
    geometry *g = c ? get_geometry(c, geom, NULL) : NULL;
    if (!g || !get_texture(c, tex, NULL))
        return 0;
    g->displacement = tex;
    return changed(c);
}

uint32_t ApiSetupConstColor(uint32_t context_id, uint32_t geom, float3 color)
{
    context *c = get_context(context_id, NULL);
    geometry *g = c ? get_geometry(c, geom, NULL) : NULL;
    if (!g)
        return 0;
    g->const_color = color; /* (-1, -1, -1): colours from the buffer */
    return changed(c);
}

uint32_t ApiUploadGeometryBuffersFromAnySrc(uint32_t context_id, uint32_t geom, uint32_t size, const uint32_t *kinds,
                                            void *const *data, const unsigned char *is_gpu, uint32_t n, char *err)
{
    (void)is_gpu; /* "device" memory is host memory */
    context *c = get_context(context_id, err);
    geometry *g = c ? get_geometry(c, geom, err) : NULL;
    if (!g)
        return 0;
    for (uint32_t i = 0; i < n; i++)
        if (!upload(c, g, kinds[i], size, data[i], err))
            return 0;
    return 1;
}

uint32_t ApiUploadGeometryBuffers(uint32_t context_id, uint32_t geom, uint32_t size, const uint32_t *kinds,
                                  void *const *data, uint32_t n, char *err)
{
    return ApiUploadGeometryBuffersFromAnySrc(context_id, geom, size, kinds, data, NULL, n, err);
}

/* vertices (or normals, texture coordinates) into buffer kind vk, faces (uint3) into kind fk; count 0: kept */
static uint32_t upload_mesh(uint32_t context_id, uint32_t geom, uint32_t vk, uint32_t vsize, const void *v,
                            uint32_t nv, uint32_t fk, const void *f, uint32_t nf, char *err)
{
    context *c = get_context(context_id, err);
    geometry *g = c ? get_geometry(c, geom, err) : NULL;
    if (!g)
        return 0;
    g->elem[vk] = vsize;
    g->elem[fk] = 12;
    if (nv > 0 && !upload(c, g, vk, nv, v, err))
        return 0;
    if (nf > 0 && !upload(c, g, fk, nf, f, err))
        return 0;
    return 1;
}

uint32_t ApiUploadGeometryMeshFaces(uint32_t context_id, uint32_t geom, const float3 *vertices, uint32_t n_vertices,
                                    const uint32_t *faces, uint32_t n_faces, char *err)
{
    return upload_mesh(context_id, geom, 0, 12, vertices, n_vertices, 2, faces, n_faces, err);
}

uint32_t ApiUploadGeometryMeshNormals(uint32_t context_id, uint32_t geom, const float3 *normals, uint32_t n_normals,
                                      const uint32_t *faces, uint32_t n_faces, char *err)
{
    return upload_mesh(context_id, geom, 3, 12, normals, n_normals, 4, faces, n_faces, err);
}

uint32_t ApiUploadGeometryMeshTexCoords(uint32_t context_id, uint32_t geom, const float2 *uv, uint32_t n_uv,
                                        const uint32_t *faces, uint32_t n_faces, char *err)
{
    return upload_mesh(context_id, geom, 5, 8, uv, n_uv, 6, faces, n_faces, err);
}

/* copies at most size elements of the last upload of buffer kind into data */
uint32_t ApiDownloadGeometryBuffer(uint32_t context_id, uint32_t geom, uint32_t size, uint32_t kind, void *data,
                                   char *err)
{
    context *c = get_context(context_id, err);
    geometry *g = c ? get_geometry(c, geom, err) : NULL;
    if (!g)
        return 0;
    if (kind >= N_BUFFERS || !g->buf[kind])
    {
        set_err(err, "Geometry buffer %u not allocated.", kind);
        return 0;
    }
    size_t bytes = (size_t)size * g->elem[kind];
    if (bytes > g->bytes[kind])
        bytes = g->bytes[kind];
    if (bytes > 0 && !data)
    {
        set_err(err, "Null pointer.");
        return 0;
    }
    if (bytes > 0)
        memcpy(data, g->buf[kind], bytes);
    return 1;
}

uint32_t ApiFreeGeometryBuffer(uint32_t context_id, uint32_t geom, uint32_t kind)
{
    context *c = get_context(context_id, NULL);
    geometry *g = c ? get_geometry(c, geom, NULL) : NULL;
    if (!g || kind >= N_BUFFERS)
        return 0;
    if (g->buf[kind])
        changed(c);
    free(g->buf[kind]);
    g->buf[kind] = NULL;
    g->bytes[kind] = 0;
    return 1;
}

uint32_t ApiDeleteGeometry(uint32_t context_id, uint32_t geom)
{
    context *c = get_context(context_id, NULL);
    geometry *g = c ? get_geometry(c, geom, NULL) : NULL;
    if (!g)
        return 0;
    free_geometry(g);
    c->geometries.items[geom - 1] = NULL;
    return changed(c);
}
