/* Stand-in for the token device's PKCS#11 library acospkcs11.dll: it is not the device's library.
 * It serves the four functions that HotFix imports, with CK_ULONG 32 bits wide as HotFix marshals it.
 * The tokens present are read afresh on each call from the text file named by ACOSPKCS11_TOKENS,
 * one token a line: "<slot id> <label>". No variable, or no file: no token present. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CKR_OK 0x0
#define CKR_SLOT_ID_INVALID 0x3
#define CKR_BUFFER_TOO_SMALL 0x150
#define CKR_CRYPTOKI_NOT_INITIALIZED 0x190
#define MAX_TOKENS 64

typedef struct
{
    uint8_t label[32];
    uint8_t manufacturerID[32];
    uint8_t model[16];
    uint8_t serialNumber[16];
    uint32_t numbers[11];
    uint8_t hardwareVersion[2];
    uint8_t firmwareVersion[2];
    uint8_t utcTime[16];
} CK_TOKEN_INFO;

typedef struct
{
    uint32_t slotID;
    char label[256];
} TOKEN;

static int initialized;

/* Reads the token file into tokens; returns how many tokens it lists. */
static uint32_t read_tokens(TOKEN *tokens)
{
    const char *path = getenv("ACOSPKCS11_TOKENS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[300];
    uint32_t count = 0;
    if (!file)
        return 0;
    while (count < MAX_TOKENS && fgets(line, sizeof line, file))
    {
        char *rest;
        unsigned long id = strtoul(line, &rest, 10);
        if (rest == line)
            continue;
        if (*rest == ' ')
            rest++;
        rest[strcspn(rest, "\r\n")] = '\0';
        tokens[count].slotID = (uint32_t)id;
        snprintf(tokens[count].label, sizeof tokens[count].label, "%s", rest);
        count++;
    }
    fclose(file);
    return count;
}

static const TOKEN *find_token(TOKEN *tokens, uint32_t count, uint32_t slotID)
{
    for (uint32_t i = 0; i < count; i++)
        if (tokens[i].slotID == slotID)
            return &tokens[i];
    return NULL;
}

static void pad(uint8_t *field, size_t size, const char *text)
{
    size_t length = strlen(text);
    memset(field, ' ', size);
    memcpy(field, text, length < size ? length : size);
}

uint32_t C_Initialize(void *pInitArgs)
{
    (void)pInitArgs;
    initialized = 1;
    return CKR_OK;
}

uint32_t C_GetSlotList(uint8_t tokenPresent, uint32_t *pSlotList, uint32_t *pulCount)
{
    TOKEN tokens[MAX_TOKENS];
    uint32_t count;
    (void)tokenPresent;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    count = read_tokens(tokens);
    if (pSlotList == NULL)
    {
        *pulCount = count;
        return CKR_OK;
    }
    if (*pulCount < count)
    {
        *pulCount = count;
        return CKR_BUFFER_TOO_SMALL;
    }
    for (uint32_t i = 0; i < count; i++)
        pSlotList[i] = tokens[i].slotID;
    *pulCount = count;
    return CKR_OK;
}

uint32_t C_GetTokenInfo(uint32_t slotID, CK_TOKEN_INFO *pInfo)
{
    TOKEN tokens[MAX_TOKENS];
    const TOKEN *token;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    token = find_token(tokens, read_tokens(tokens), slotID);
    if (!token)
        return CKR_SLOT_ID_INVALID;
    memset(pInfo, 0, sizeof *pInfo);
    pad(pInfo->label, sizeof pInfo->label, token->label);
    pad(pInfo->manufacturerID, sizeof pInfo->manufacturerID, "");
    pad(pInfo->model, sizeof pInfo->model, "");
    pad(pInfo->serialNumber, sizeof pInfo->serialNumber, "");
    pad(pInfo->utcTime, sizeof pInfo->utcTime, "");
    return CKR_OK;
}

uint32_t C_ACS_ResetObjectFlags(uint32_t slotID, void *pReserved)
{
    TOKEN tokens[MAX_TOKENS];
    (void)pReserved;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    return find_token(tokens, read_tokens(tokens), slotID) ? CKR_OK : CKR_SLOT_ID_INVALID;
}
