/* Stand-in for the card terminal's gateway program, built under the process name that
 * Payment Bridge looks for. It listens on 127.0.0.1 at the port given as its argument,
 * takes connections one after another and prints on stdout, a line each, what arrived
 * (ESC and CAN by name, other control bytes in hex). */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    struct sockaddr_in addr;
    int server = socket(AF_INET, SOCK_STREAM, 0), yes = 1;

    if (argc != 2) {
        fprintf(stderr, "usage: %s PORT\n", argv[0]);
        return 2;
    }
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)atoi(argv[1]));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof yes);
    if (bind(server, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(server, 8) != 0) {
        perror("gateway");
        return 1;
    }
    printf("gateway listening on 127.0.0.1:%s\n", argv[1]);
    fflush(stdout);
    for (;;) {
        unsigned char buffer[512];
        ssize_t n, i;
        int client = accept(server, NULL, NULL);
        if (client < 0) continue;
        printf("received:");
        while ((n = read(client, buffer, sizeof buffer)) > 0) {
            for (i = 0; i < n; i++) {
                if (buffer[i] == 0x1B) printf(" ESC");
                else if (buffer[i] == 0x18) printf(" CAN");
                else if (buffer[i] < 0x20 || buffer[i] >= 0x7F) printf(" 0x%02X", buffer[i]);
                else printf(" %c", buffer[i]);
            }
        }
        printf("\n");
        fflush(stdout);
        close(client);
    }
}
