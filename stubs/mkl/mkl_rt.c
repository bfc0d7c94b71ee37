/*
 * Stand-in for Intel MKL's mkl_rt (not served here): only the DFTI entry points that
 * milaNo.FFT's MKLWrapper calls, for one-dimensional single-precision real-to-complex forward
 * transforms, computed with FFTW (libfftw3f). Built as libmkl_rt.so by the test build.
 */
#include <stdlib.h>
#include <fftw3.h>

enum
{
    PARAM_CONJUGATE_EVEN_STORAGE = 10,
    PARAM_PLACEMENT = 11,
    VALUE_SINGLE = 35,
    VALUE_REAL = 33,
    VALUE_COMPLEX_COMPLEX = 39,
    VALUE_NOT_INPLACE = 44
};

enum
{
    STATUS_OK = 0,
    STATUS_MEMORY = 1,
    STATUS_INVALID_CONFIGURATION = 2,
    STATUS_BAD_DESCRIPTOR = 5,
    STATUS_UNIMPLEMENTED = 6,
    STATUS_BAD_LENGTH = 9
};

typedef struct
{
    int length;
    fftwf_plan plan;
} descriptor;

const char *DftiErrorMessage(int status)
{
    switch (status)
    {
    case STATUS_OK: return "No error";
    case STATUS_MEMORY: return "Memory allocation failed";
    case STATUS_INVALID_CONFIGURATION: return "Invalid configuration parameter or value";
    case STATUS_BAD_DESCRIPTOR: return "Descriptor is missing or not committed";
    case STATUS_UNIMPLEMENTED: return "Only single-precision real one-dimensional transforms are supported";
    case STATUS_BAD_LENGTH: return "Transform length must be at least 1";
    default: return "Unknown error";
    }
}

int DftiCreateDescriptor(descriptor **handle, int precision, int domain, int dimension, int length)
{
    if (handle == NULL)
        return STATUS_BAD_DESCRIPTOR;
    if (precision != VALUE_SINGLE || domain != VALUE_REAL || dimension != 1)
        return STATUS_UNIMPLEMENTED;
    if (length < 1)
        return STATUS_BAD_LENGTH;
    descriptor *d = calloc(1, sizeof(descriptor));
    if (d == NULL)
        return STATUS_MEMORY;
    d->length = length;
    *handle = d;
    return STATUS_OK;
}

int DftiSetValue(descriptor *handle, int param, int value)
{
    if (handle == NULL)
        return STATUS_BAD_DESCRIPTOR;
    if (param == PARAM_PLACEMENT && value == VALUE_NOT_INPLACE)
        return STATUS_OK;
    if (param == PARAM_CONJUGATE_EVEN_STORAGE && value == VALUE_COMPLEX_COMPLEX)
        return STATUS_OK;
    return STATUS_INVALID_CONFIGURATION;
}

int DftiCommitDescriptor(descriptor *handle)
{
    if (handle == NULL)
        return STATUS_BAD_DESCRIPTOR;
    if (handle->plan != NULL)
        return STATUS_OK;
    float *in = fftwf_alloc_real(handle->length);
    fftwf_complex *out = fftwf_alloc_complex(handle->length / 2 + 1);
    if (in == NULL || out == NULL)
    {
        fftwf_free(in);
        fftwf_free(out);
        return STATUS_MEMORY;
    }
    handle->plan = fftwf_plan_dft_r2c_1d(handle->length, in, out, FFTW_ESTIMATE | FFTW_UNALIGNED | FFTW_PRESERVE_INPUT);
    fftwf_free(in);
    fftwf_free(out);
    return handle->plan == NULL ? STATUS_MEMORY : STATUS_OK;
}

/* N reals in, N/2+1 unscaled complex values out, interleaved re/im. */
int DftiComputeForward(descriptor *handle, float *in, float *out)
{
    if (handle == NULL || handle->plan == NULL || in == NULL || out == NULL)
        return STATUS_BAD_DESCRIPTOR;
    fftwf_execute_dft_r2c(handle->plan, in, (fftwf_complex *)out);
    return STATUS_OK;
}

int DftiFreeDescriptor(descriptor **handle)
{
    if (handle == NULL || *handle == NULL)
        return STATUS_BAD_DESCRIPTOR;
    if ((*handle)->plan != NULL)
        fftwf_destroy_plan((*handle)->plan);
    free(*handle);
    *handle = NULL;
    return STATUS_OK;
}

/* FFTW runs in the calling thread, so the layer choices change nothing; both report success. */
int MKL_Set_Interface_Layer(int layer)
{
    return 0;
}

int MKL_Set_Threading_Layer(int layer)
{
    return 0;
}
