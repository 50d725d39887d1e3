/* Stand-in for the Windows calls that EACapture makes (user32: RegisterWindowMessageW,
   PostMessage, AllowSetForegroundWindow; kernel32: SetThreadExecutionState), which Mono lacks.
   Built as libuser32.so and loaded with LD_PRELOAD; see README.md. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_MESSAGES 256

static uint16_t *message_names[MAX_MESSAGES];
static int message_count;

static size_t wide_length(const uint16_t *text)
{
    size_t length=0;
    while(text[length])
        length++;
    return length;
}

static int same_name(const uint16_t *a,const uint16_t *b)
{
    while(*a&&*a==*b)
    {
        a++;
        b++;
    }
    return *a==*b;
}

/* The same name gets the same id, numbered from 0xC000 as on Windows. */
int RegisterWindowMessageW(const uint16_t *name)
{
    for(int i=0;i<message_count;i++)
        if(same_name(message_names[i],name))
            return 0xC000+i;
    if(message_count==MAX_MESSAGES)
        return 0;
    size_t size=(wide_length(name)+1)*sizeof(uint16_t);
    message_names[message_count]=malloc(size);
    memcpy(message_names[message_count],name,size);
    return 0xC000+message_count++;
}

/* There are no other windows under Mono to deliver to, so both only succeed. */
int PostMessage(void *window,int message,void *wparam,void *lparam)
{
    return 1;
}

int AllowSetForegroundWindow(int process_id)
{
    return 1;
}

uint32_t SetThreadExecutionState(uint32_t flags)
{
    static uint32_t current;
    uint32_t previous=current;
    current=flags;
    fprintf(stderr,"SetThreadExecutionState(0x%08X)\n",flags);
    return previous;
}
