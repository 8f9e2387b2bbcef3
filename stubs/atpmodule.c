/* Stand-in for the card terminal vendor's two native modules (AllthatModule.dll and
 * PosToCatReq.dll), built as one shared library for running Payment Bridge off Windows.
 * Written from the calls in src/Program.cs alone. It talks to the gateway stand-in
 * (gateway.c) over TCP and answers payment requests itself from the packet's fields;
 * no card terminal, no VAN. */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define POSITIONS 20

static int moduleOpen;
static unsigned long approvalSeq;
static char answer[POSITIONS][64];

/* Connects to gwIp:gwPort; the open socket is returned, or -1. */
static int connectGateway(const char *gwIp, const char *gwPort)
{
    struct sockaddr_in addr;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)atoi(gwPort));
    if (fd < 0 || inet_pton(AF_INET, gwIp, &addr.sin_addr) != 1
        || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        if (fd >= 0) close(fd);
        return -1;
    }
    return fd;
}

int AllThatPayOpenModule(const char *gwIp, const char *gwPort, const char *atpIp,
                         const char *atpPort, const char *bizNo, const char *ediType, int optFlag)
{
    int fd = connectGateway(gwIp, gwPort);
    if (fd < 0) return 0;
    close(fd);
    moduleOpen = 1;
    return 1;
}

int AllThatPayCloseModule(void)
{
    moduleOpen = 0;
    return 1;
}

static void nextApprovalNo(char *out)
{
    if (approvalSeq == 0) approvalSeq = (unsigned long)time(NULL) % 90000000;
    sprintf(out, "%08lu", ++approvalSeq);
}

/* iCmd 3: card request (cmd, installment, 0, amount, tax, ...);
 * iCmd 4: cash receipt request (cmd, trader type, supply, tax, , , phone, ...).
 * Fields are split by 0x1C. */
int AllThatPayCatReqMC(int iCmd, const unsigned char *pInBuf, int iInLength)
{
    char fields[16][64];
    int count = 0, length = 0, i;
    long amount;

    if (!moduleOpen) return 0;
    memset(fields, 0, sizeof fields);
    memset(answer, 0, sizeof answer);
    for (i = 0; i < iInLength; i++) {
        fputc(pInBuf[i] == 0x1C ? '|' : pInBuf[i], stderr);
        if (pInBuf[i] == 0x1C) {
            if (count < 15) count++;
            length = 0;
        } else if (length < 63) {
            fields[count][length++] = (char)pInBuf[i];
        }
    }
    fputc('\n', stderr);
    fflush(stderr);

    amount = atol(fields[iCmd == 4 ? 2 : 3]);
    strcpy(answer[2], amount > 0 ? "0000" : "8324");
    nextApprovalNo(answer[3]);
    if (iCmd == 4) {
        nextApprovalNo(answer[17]);
    } else {
        strcpy(answer[4], "N");
        strcpy(answer[5], "TEST CARD CO");
        strcpy(answer[6], "TEST ISSUER");
        strcpy(answer[8], "N");
        strcpy(answer[9], "0001");
        strcpy(answer[10], "0");
    }
    return 1;
}

const char *AllThatPayRetData(int iPosition)
{
    return iPosition >= 0 && iPosition < POSITIONS ? answer[iPosition] : "";
}

int ReqStop(void)
{
    memset(answer, 0, sizeof answer);
    return 1;
}

int ReqStop_TCP(const char *gwIp, const char *gwPort)
{
    static const char stop[] = { 0x1B, 0x18 };
    int fd = connectGateway(gwIp, gwPort), sent;
    if (fd < 0) return 0;
    sent = write(fd, stop, sizeof stop) == sizeof stop;
    close(fd);
    return sent;
}
