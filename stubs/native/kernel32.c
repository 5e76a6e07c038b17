/*
 * Stand-in for kernel32.dll's IsProcessorFeaturePresent, which the plug-in calls to learn whether the processor
 * has AVX, for Mono on Linux (Mono maps kernel32.dll to its own runtime, so BelveNex.Plugins.OCR.Runtime.dll.config
 * beside the plug-in points this call here). Built with gcc as libkernel32.so. It answers from the processor
 * itself: on x86, whether it has AVX; elsewhere (Arm), no. Only PF_AVX_INSTRUCTIONS_AVAILABLE is known.
 */
#define PF_AVX_INSTRUCTIONS_AVAILABLE 39

static int answer_for_test = -1;

int IsProcessorFeaturePresent(unsigned int feature)
{
    if (feature != PF_AVX_INSTRUCTIONS_AVAILABLE)
        return 0;
    if (answer_for_test >= 0)
        return answer_for_test;
#if defined(__x86_64__) || defined(__i386__)
    return __builtin_cpu_supports("avx") ? 1 : 0;
#else
    return 0;
#endif
}

/* For a test's own call only: the answer for AVX (1 or 0), or -1 for the processor's own again. */
void SetAvxAnswerForTest(int answer)
{
    answer_for_test = answer;
}
