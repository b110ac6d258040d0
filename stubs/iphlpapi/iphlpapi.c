/*
 * iphlpapi.c -- stand-in for Windows' iphlpapi.dll on Linux, for the agent run under Mono.
 *
 * It implements the five functions that Utility.IpHelper calls, with the Windows layouts and
 * return codes, from this machine's /proc:
 *   GetExtendedTcpTable         /proc/net/tcp  (AF_INET only), all TCP_TABLE_CLASS values
 *   GetExtendedUdpTable         /proc/net/udp  (AF_INET only), all UDP_TABLE_CLASS values
 *   GetOwnerModuleFromTcpEntry  module of the row's dwOwningPid (/proc/<pid>/exe, cmdline)
 *   GetOwnerModuleFromUdpEntry  same
 *   GetIpNetTable               /proc/net/arp
 * The owning pid of a socket is found by matching its inode with the "socket:[inode]" links
 * under /proc/<pid>/fd/. Addresses are in network byte order, ports in network byte order in
 * the low 16 bits of the DWORD, as Windows gives them. Create timestamps are zero.
 * Module names are written as narrow (UTF-8) strings: IpHelper reads them with
 * Marshal.PtrToStringAuto, which on Mono/Linux reads 1-byte characters.
 *
 * Build:  make    (or: gcc -shared -fPIC -O2 -Wall -o libiphlpapi.so iphlpapi.c)
 * Mono:   the DllImport is in Utility.dll, so the map goes in Utility.dll.config (an exe's .config
 *         does not apply to another assembly's DllImports):
 *           <configuration><dllmap dll="iphlpapi.dll" target="/path/to/libiphlpapi.so"/></configuration>
 *         or, without any map, put libiphlpapi.so beside Utility.dll (Mono probes lib<name>.so there).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <dirent.h>
#include <unistd.h>
#include <limits.h>
#include <arpa/inet.h>
#include <net/if.h>

typedef uint32_t DWORD;

#define NO_ERROR                  0
#define ERROR_NOT_SUPPORTED       50
#define ERROR_INVALID_PARAMETER   87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA             232
#define ERROR_NOT_FOUND           1168
#define WIN_AF_INET               2

/* ---- Windows structures (x86_64) ---- */
typedef struct { DWORD dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort; } MIB_TCPROW;
typedef struct { DWORD dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid; } MIB_TCPROW_OWNER_PID;
typedef struct {
    DWORD dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
    int64_t liCreateTimestamp;
    uint64_t OwningModuleInfo[16];
} MIB_TCPROW_OWNER_MODULE;
typedef struct { DWORD dwLocalAddr, dwLocalPort; } MIB_UDPROW;
typedef struct { DWORD dwLocalAddr, dwLocalPort, dwOwningPid; } MIB_UDPROW_OWNER_PID;
typedef struct {
    DWORD dwLocalAddr, dwLocalPort, dwOwningPid;
    int64_t liCreateTimestamp;
    int32_t dwFlags;
    uint64_t OwningModuleInfo[16];
} MIB_UDPROW_OWNER_MODULE;
typedef struct { DWORD dwIndex, dwPhysAddrLen; uint8_t bPhysAddr[8]; DWORD dwAddr, dwType; } MIB_IPNETROW;
typedef struct { char *pModuleName, *pModulePath; } TCPIP_OWNER_MODULE_BASIC_INFO;

typedef struct { DWORD n; MIB_TCPROW_OWNER_MODULE table[1]; } MIB_TCPTABLE_OWNER_MODULE;
typedef struct { DWORD n; MIB_UDPROW_OWNER_MODULE table[1]; } MIB_UDPTABLE_OWNER_MODULE;

_Static_assert(sizeof(MIB_TCPROW) == 20, "MIB_TCPROW");
_Static_assert(sizeof(MIB_TCPROW_OWNER_PID) == 24, "MIB_TCPROW_OWNER_PID");
_Static_assert(sizeof(MIB_TCPROW_OWNER_MODULE) == 160, "MIB_TCPROW_OWNER_MODULE");
_Static_assert(offsetof(MIB_TCPTABLE_OWNER_MODULE, table) == 8, "MIB_TCPTABLE_OWNER_MODULE");
_Static_assert(sizeof(MIB_UDPROW) == 8, "MIB_UDPROW");
_Static_assert(sizeof(MIB_UDPROW_OWNER_PID) == 12, "MIB_UDPROW_OWNER_PID");
_Static_assert(sizeof(MIB_UDPROW_OWNER_MODULE) == 160, "MIB_UDPROW_OWNER_MODULE");
_Static_assert(offsetof(MIB_UDPROW_OWNER_MODULE, dwFlags) == 24, "MIB_UDPROW_OWNER_MODULE.dwFlags");
_Static_assert(offsetof(MIB_UDPTABLE_OWNER_MODULE, table) == 8, "MIB_UDPTABLE_OWNER_MODULE");
_Static_assert(sizeof(MIB_IPNETROW) == 24, "MIB_IPNETROW");
_Static_assert(sizeof(TCPIP_OWNER_MODULE_BASIC_INFO) == 16, "TCPIP_OWNER_MODULE_BASIC_INFO");

/* ---- sockets from /proc/net/{tcp,udp} ---- */
struct sock { DWORD state, laddr, lport, raddr, rport, pid; unsigned long inode; };

/* Linux TCP state (include/net/tcp_states.h) -> MIB_TCP_STATE */
static DWORD tcp_state(unsigned st)
{
    static const DWORD map[] = { 0, 5 /*ESTABLISHED*/, 3 /*SYN_SENT*/, 4 /*SYN_RECV*/,
        6 /*FIN_WAIT1*/, 7 /*FIN_WAIT2*/, 11 /*TIME_WAIT*/, 1 /*CLOSE*/, 8 /*CLOSE_WAIT*/,
        10 /*LAST_ACK*/, 2 /*LISTEN*/, 9 /*CLOSING*/, 4 /*NEW_SYN_RECV*/ };
    return st < sizeof map / sizeof map[0] ? map[st] : 0;
}

static int read_socks(const char *path, int tcp, struct sock **out)
{
    FILE *f = fopen(path, "r");
    char line[512];
    int n = 0, cap = 0;
    struct sock *v = NULL;
    *out = NULL;
    if (!f) return -1;
    if (!fgets(line, sizeof line, f)) { fclose(f); return 0; }   /* header */
    while (fgets(line, sizeof line, f)) {
        unsigned la, lp, ra, rp, st;
        unsigned long inode;
        if (sscanf(line, "%*s %x:%x %x:%x %x %*s %*s %*s %*s %*s %lu",
                   &la, &lp, &ra, &rp, &st, &inode) != 6)
            continue;
        if (n == cap) {
            struct sock *nv = realloc(v, (cap = cap ? cap * 2 : 64) * sizeof *v);
            if (!nv) { free(v); fclose(f); return -1; }
            v = nv;
        }
        /* the kernel prints the __be32 address as a host integer: same bytes as Windows' DWORD */
        v[n].laddr = la;
        v[n].lport = htons((uint16_t)lp);
        v[n].raddr = ra;
        v[n].rport = htons((uint16_t)rp);
        v[n].state = tcp ? tcp_state(st) : 0;
        v[n].inode = inode;
        v[n].pid = 0;
        n++;
    }
    fclose(f);
    *out = v;
    return n;
}

static int cmp_inode(const void *a, const void *b)
{
    unsigned long x = ((const struct sock *)a)->inode, y = ((const struct sock *)b)->inode;
    return x < y ? -1 : x > y;
}

static int cmp_endpoints(const void *a, const void *b)
{
    const struct sock *x = a, *y = b;
    uint32_t k1[4] = { ntohl(x->laddr), ntohs(x->lport), ntohl(x->raddr), ntohs(x->rport) };
    uint32_t k2[4] = { ntohl(y->laddr), ntohs(y->lport), ntohl(y->raddr), ntohs(y->rport) };
    for (int i = 0; i < 4; i++)
        if (k1[i] != k2[i]) return k1[i] < k2[i] ? -1 : 1;
    return 0;
}

/* Fill in the owning pids: the process holding an fd "socket:[inode]". */
static void find_pids(struct sock *v, int n)
{
    DIR *proc, *fds;
    struct dirent *p, *d;
    char path[600], link[64];
    if (n == 0 || !(proc = opendir("/proc"))) return;
    qsort(v, n, sizeof *v, cmp_inode);
    while ((p = readdir(proc))) {
        if (!isdigit((unsigned char)p->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        if (!(fds = opendir(path))) continue;
        while ((d = readdir(fds))) {
            struct sock key, *s;
            ssize_t len;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, d->d_name);
            if ((len = readlink(path, link, sizeof link - 1)) <= 0) continue;
            link[len] = 0;
            if (sscanf(link, "socket:[%lu]", &key.inode) != 1 || key.inode == 0) continue;
            s = bsearch(&key, v, n, sizeof *v, cmp_inode);
            if (s && s->pid == 0) s->pid = (DWORD)atoi(p->d_name);
        }
        closedir(fds);
    }
    closedir(proc);
}

/* Common end of the table functions: size check, then header + rows. */
static DWORD put_table(void *buf, DWORD *size, size_t hdr, size_t rowsz, struct sock *v, int n,
                       int sort, void (*put_row)(void *dst, const struct sock *s))
{
    size_t need = hdr + (size_t)n * rowsz;
    if (sort && n > 1) qsort(v, n, sizeof *v, cmp_endpoints);
    if (!buf || *size < need) {
        *size = (DWORD)need;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memset(buf, 0, need);
    *(DWORD *)buf = (DWORD)n;
    for (int i = 0; i < n; i++)
        put_row((char *)buf + hdr + (size_t)i * rowsz, &v[i]);
    *size = (DWORD)need;
    return NO_ERROR;
}

static void tcp_basic(void *dst, const struct sock *s)
{
    MIB_TCPROW r = { s->state, s->laddr, s->lport, s->raddr, s->rport };
    memcpy(dst, &r, sizeof r);
}
static void tcp_pid(void *dst, const struct sock *s)
{
    MIB_TCPROW_OWNER_PID r = { s->state, s->laddr, s->lport, s->raddr, s->rport, s->pid };
    memcpy(dst, &r, sizeof r);
}
static void tcp_module(void *dst, const struct sock *s)
{
    MIB_TCPROW_OWNER_MODULE r = { s->state, s->laddr, s->lport, s->raddr, s->rport, s->pid, 0, { 0 } };
    memcpy(dst, &r, sizeof r);
}
static void udp_basic(void *dst, const struct sock *s)
{
    MIB_UDPROW r = { s->laddr, s->lport };
    memcpy(dst, &r, sizeof r);
}
static void udp_pid(void *dst, const struct sock *s)
{
    MIB_UDPROW_OWNER_PID r = { s->laddr, s->lport, s->pid };
    memcpy(dst, &r, sizeof r);
}
static void udp_module(void *dst, const struct sock *s)
{
    MIB_UDPROW_OWNER_MODULE r = { s->laddr, s->lport, s->pid, 0, 0, { 0 } };
    memcpy(dst, &r, sizeof r);
}

DWORD GetExtendedTcpTable(void *pTcpTable, DWORD *pdwSize, int bOrder, DWORD ulAf,
                          int TableClass, DWORD Reserved)
{
    struct sock *v;
    int n, m = 0, kind, which;
    DWORD ret;
    if (!pdwSize || Reserved != 0 || TableClass < 0 || TableClass > 8) return ERROR_INVALID_PARAMETER;
    if (ulAf != WIN_AF_INET) return ERROR_NOT_SUPPORTED;   /* AF_INET6 (23) is not stood in */
    kind = TableClass / 3;    /* 0 basic, 1 owner pid, 2 owner module */
    which = TableClass % 3;   /* 0 listeners, 1 connections, 2 all */
    if ((n = read_socks("/proc/net/tcp", 1, &v)) < 0) return ERROR_NOT_SUPPORTED;
    for (int i = 0; i < n; i++)
        if (which == 2 || (which == 0) == (v[i].state == 2 /*LISTEN*/)) v[m++] = v[i];
    if (kind > 0) find_pids(v, m);
    if (kind == 0) ret = put_table(pTcpTable, pdwSize, 4, sizeof(MIB_TCPROW), v, m, bOrder, tcp_basic);
    else if (kind == 1) ret = put_table(pTcpTable, pdwSize, 4, sizeof(MIB_TCPROW_OWNER_PID), v, m, bOrder, tcp_pid);
    else ret = put_table(pTcpTable, pdwSize, 8, sizeof(MIB_TCPROW_OWNER_MODULE), v, m, bOrder, tcp_module);
    free(v);
    return ret;
}

DWORD GetExtendedUdpTable(void *pUdpTable, DWORD *pdwSize, int bOrder, DWORD ulAf,
                          int TableClass, DWORD Reserved)
{
    struct sock *v;
    int n;
    DWORD ret;
    if (!pdwSize || Reserved != 0 || TableClass < 0 || TableClass > 2) return ERROR_INVALID_PARAMETER;
    if (ulAf != WIN_AF_INET) return ERROR_NOT_SUPPORTED;
    if ((n = read_socks("/proc/net/udp", 0, &v)) < 0) return ERROR_NOT_SUPPORTED;
    if (TableClass > 0) find_pids(v, n);
    if (TableClass == 0) ret = put_table(pUdpTable, pdwSize, 4, sizeof(MIB_UDPROW), v, n, bOrder, udp_basic);
    else if (TableClass == 1) ret = put_table(pUdpTable, pdwSize, 4, sizeof(MIB_UDPROW_OWNER_PID), v, n, bOrder, udp_pid);
    else ret = put_table(pUdpTable, pdwSize, 8, sizeof(MIB_UDPROW_OWNER_MODULE), v, n, bOrder, udp_module);
    free(v);
    return ret;
}

/* ---- owner module ---- */
static int ends_with_exe(const char *s)
{
    size_t l = strlen(s);
    return l > 4 && strcasecmp(s + l - 4, ".exe") == 0;
}

static const char *base_name(const char *p)
{
    const char *b = strrchr(p, '/');
    return b ? b + 1 : p;
}

/* Module path of a process: for Mono, the .exe it runs (not mono-service.exe), else its executable. */
static int module_path(DWORD pid, char *out, size_t outsz)
{
    char path[64], exe[PATH_MAX] = "", args[8192];
    ssize_t len;
    size_t alen = 0;
    FILE *f;

    snprintf(path, sizeof path, "/proc/%u/exe", pid);
    if ((len = readlink(path, exe, sizeof exe - 1)) > 0) {
        exe[len] = 0;
        if (len > 10 && strcmp(exe + len - 10, " (deleted)") == 0) exe[len - 10] = 0;
    } else {
        exe[0] = 0;
    }
    snprintf(path, sizeof path, "/proc/%u/cmdline", pid);
    if ((f = fopen(path, "r"))) {
        alen = fread(args, 1, sizeof args - 1, f);
        fclose(f);
    }
    args[alen] = 0;

    if (strncmp(base_name(exe), "mono", 4) == 0) {
        for (char *a = args; a < args + alen; a += strlen(a) + 1) {
            if (!ends_with_exe(a) || strncasecmp(base_name(a), "mono-service", 12) == 0) continue;
            if (a[0] == '/') {
                snprintf(out, outsz, "%s", a);
            } else {
                char cwd[PATH_MAX], rel[PATH_MAX + 64];
                if (snprintf(rel, sizeof rel, "/proc/%u/cwd/%s", pid, a) >= (int)sizeof rel
                    || !realpath(rel, out)) {
                    snprintf(path, sizeof path, "/proc/%u/cwd", pid);
                    if ((len = readlink(path, cwd, sizeof cwd - 1)) <= 0) len = 0;
                    cwd[len] = 0;
                    return snprintf(out, outsz, "%s/%s", cwd, a) < (int)outsz ? 0 : -1;
                }
            }
            return 0;
        }
    }
    if (exe[0]) { snprintf(out, outsz, "%s", exe); return 0; }
    if (alen > 0 && args[0]) return snprintf(out, outsz, "%s", args) < (int)outsz ? 0 : -1;
    snprintf(path, sizeof path, "/proc/%u/comm", pid);
    if ((f = fopen(path, "r"))) {
        int ok = fgets(out, (int)outsz, f) != NULL;
        fclose(f);
        if (ok) { out[strcspn(out, "\n")] = 0; if (out[0]) return 0; }
    }
    return -1;
}

static DWORD owner_module(DWORD pid, int cls, void *buf, DWORD *size)
{
    char path[PATH_MAX];
    const char *name;
    size_t nlen, plen, need;
    TCPIP_OWNER_MODULE_BASIC_INFO *info = buf;
    if (!size || cls != 0 /* TCPIP_OWNER_MODULE_INFO_BASIC */) return ERROR_INVALID_PARAMETER;
    if (pid == 0 || module_path(pid, path, sizeof path) != 0) return ERROR_NOT_FOUND;
    name = base_name(path);
    nlen = strlen(name) + 1;
    plen = strlen(path) + 1;
    need = sizeof *info + nlen + plen;
    if (!buf || *size < need) {
        *size = (DWORD)need;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    info->pModuleName = (char *)(info + 1);
    info->pModulePath = info->pModuleName + nlen;
    memcpy(info->pModuleName, name, nlen);
    memcpy(info->pModulePath, path, plen);
    *size = (DWORD)need;
    return NO_ERROR;
}

DWORD GetOwnerModuleFromTcpEntry(const MIB_TCPROW_OWNER_MODULE *pTcpEntry, int Class, void *pBuffer, DWORD *pdwSize)
{
    if (!pTcpEntry) return ERROR_INVALID_PARAMETER;
    return owner_module(pTcpEntry->dwOwningPid, Class, pBuffer, pdwSize);
}

DWORD GetOwnerModuleFromUdpEntry(const MIB_UDPROW_OWNER_MODULE *pUdpEntry, int Class, void *pBuffer, DWORD *pdwSize)
{
    if (!pUdpEntry) return ERROR_INVALID_PARAMETER;
    return owner_module(pUdpEntry->dwOwningPid, Class, pBuffer, pdwSize);
}

/* ---- ARP ---- */
static int cmp_ipnet(const void *a, const void *b)
{
    const MIB_IPNETROW *x = a, *y = b;
    uint32_t p = ntohl(x->dwAddr), q = ntohl(y->dwAddr);
    if (x->dwIndex != y->dwIndex) return x->dwIndex < y->dwIndex ? -1 : 1;
    return p < q ? -1 : p > q;
}

DWORD GetIpNetTable(void *pIpNetTable, DWORD *pdwSize, int bOrder)
{
    FILE *f;
    char line[512];
    MIB_IPNETROW *v = NULL;
    int n = 0, cap = 0;
    size_t need;
    if (!pdwSize) return ERROR_INVALID_PARAMETER;
    if (!(f = fopen("/proc/net/arp", "r"))) return ERROR_NOT_SUPPORTED;
    if (!fgets(line, sizeof line, f)) line[0] = 0;   /* header */
    while (fgets(line, sizeof line, f)) {
        char ip[64], mac[64], mask[64], dev[64];
        unsigned hwtype, flags, b[8];
        struct in_addr a;
        MIB_IPNETROW r;
        int k, used;
        if (sscanf(line, "%63s %x %x %63s %63s %63s", ip, &hwtype, &flags, mac, mask, dev) != 6) continue;
        if (inet_pton(AF_INET, ip, &a) != 1) continue;
        memset(&r, 0, sizeof r);
        r.dwIndex = if_nametoindex(dev);
        r.dwAddr = a.s_addr;
        /* ATF_PERM 0x04 -> static (4); ATF_COM 0x02 -> dynamic (3); incomplete -> invalid (2) */
        r.dwType = (flags & 0x04) ? 4 : (flags & 0x02) ? 3 : 2;
        for (k = 0, used = 0; k < 8; k++) {
            int c;
            if (sscanf(mac + used, k ? ":%2x%n" : "%2x%n", &b[k], &c) != 1) break;
            r.bPhysAddr[k] = (uint8_t)b[k];
            used += c;
        }
        r.dwPhysAddrLen = (flags & 0x02) ? (DWORD)k : 0;
        if (n == cap) {
            MIB_IPNETROW *nv = realloc(v, (cap = cap ? cap * 2 : 32) * sizeof *v);
            if (!nv) { free(v); fclose(f); return ERROR_NOT_SUPPORTED; }
            v = nv;
        }
        v[n++] = r;
    }
    fclose(f);
    if (n == 0) { free(v); return ERROR_NO_DATA; }   /* Windows: the ARP table is empty */
    if (bOrder && n > 1) qsort(v, n, sizeof *v, cmp_ipnet);
    need = 4 + (size_t)n * sizeof *v;
    if (!pIpNetTable || *pdwSize < need) {
        free(v);
        *pdwSize = (DWORD)need;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    *(DWORD *)pIpNetTable = (DWORD)n;
    memcpy((char *)pIpNetTable + 4, v, (size_t)n * sizeof *v);
    *pdwSize = (DWORD)need;
    free(v);
    return NO_ERROR;
}
