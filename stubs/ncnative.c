/* Stand-in for the two Windows API calls the service makes (kernel32 SetThreadExecutionState,
 * Netapi32 NetGetJoinInformation), which Mono lacks. The exe's config maps both DLLs here. */
#include <stdint.h>
#include <stddef.h>

#define ES_CONTINUOUS 0x80000000u
#define NET_SETUP_UNJOINED 1

static uint32_t execution_state = ES_CONTINUOUS;

/* Keeps the requested state and answers the previous one, as Windows does. */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    return previous;
}

/* This machine is in no Windows workgroup or domain. */
int NetGetJoinInformation(const void *server, void **name, int *status)
{
    (void)server;
    *name = NULL;
    *status = NET_SETUP_UNJOINED;
    return 0;
}
