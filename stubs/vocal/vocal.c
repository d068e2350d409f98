/*
 * Stand-in for the Vocal SDK (the CIM/OPIM/OPRA board's native library "vocal").
 * It is NOT the vendor SDK: there is no audio, SIP or hardware here. It exports the
 * functions that VocalWrapper imports so that the programs can run on a machine without
 * the board. It keeps cfg and parameter values, traces every call through the print
 * callback, turns hook/PTT/dial events into the device statuses the applications read,
 * and hands statuses to the report-status callback:
 *   - vocal_report_status(), called by the application;
 *   - lines "status svalue channel" (numbers, 0x.. allowed) written to the FIFO named by
 *     VOCAL_STATUS_FIFO: that is how a person or a test plays the device's side.
 * A DTMF status leaves its svalue (the digit) in the digit parameter, a VAD status sets the VAD-active
 * parameter, a remote disconnect sets the remote-disconnect flag and leaves its svalue in the hang-up
 * status, and off/on hook set/clear the hook bit of the codec GPIO parameter, as the board does;
 * enabling the ATA sample recording (cfg ata_sample_record.*) writes a second of silence to its file.
 * After startup it reports registration success (200) for every channel whose
 * "{ch}__voip_provider_1.user_name" is set. system_board_id comes from VOCAL_BOARD_ID
 * (1 CIM, 2 OPIM, 3 OPRA; default 1). The cfg is saved to VOCAL_CFG_FILE (default vocal.cfg).
 * On the real board the vendor library takes its place.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* Values shared with VocalWrapper (vocal-wrapper/VocalWrapper.cs). */
#define VCEVENT__OFFHOOK 0x7E01
#define VCEVENT__ONHOOK 0x7E02
#define VCEVENT__HOOK_FLASH 0x7E03
#define VCEVENT__ANALOG_PTT_ON 0x7E04
#define VCEVENT__ANALOG_PTT_OFF 0x7E05
#define VCEVENT__INITIATE_PHONE_CALL 0x7E06
#define VCEVENT__DTMF_PARAMETER_UPDATED 0x7E07
#define VCEVENT__EXECUTE_TGEN_TONE 0x7E08
#define VCEVENT__STOP_TONE_GENERATOR 0x7E09
#define VCEVENT__RESET_PHYSICAL_INTERFACE 0x7E0A
#define VCEVENT__SET_IPBX_GAIN 0x7E0B
#define VSTAT_IPBX_REMOTE_DISCONNECT 0x7F02
#define VSTAT_IPBX_CALL_PROGRESSING 0x7F03
#define VSTAT_IPBX_SIP_REGISTRATION_STATUS 0x7F04
#define VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED 0x7F08
#define VSTAT_RADIO_ACTIVE 0x7F0C
#define VSTAT_RADIO_INACTIVE 0x7F0D
#define VCSTAT__RTP_DTMF_RECEIVED 0x7F12
#define VCSTAT__EVENT_DTMF_TONE_DETECTED 0x7F13
#define VCSTAT__VAD_ON 0x7F16
#define VCSTAT__VAD_OFF 0x7F17
#define DEVICE_STATE_IDLE 0x0001
#define DEVICE_STATE_ORIGINATE 0x0002
#define CALL_PROGRESS_RINGING 0x0800
#define SIP_REGISTER_STATUS__SUCCESS 200
#define SIP_MESSAGE_DIR_SEND 1
#define SIP_METHOD_INVITE 1
/* Symlist indexes */
#define PARM__API_DIAL_STRING 3
#define PARM__API_REMOTE_DISCONNECT 8
#define PARM__API_HANGUP_STATUS 15
#define PARM__API_SIP_CALL_ID 17
#define PARM__VOIP_DTMF_GENERATE_DIGIT 22
#define PARM__VOIP_DTMF_RECEIVE_DIGIT 26
#define STAT__RADIO_PTT_ACTIVE 40
#define STAT__GENERIC_VAD_ACTIVE 55
#define STAT__DISCRETE_CODEC_GPIO 61
#define STAT__DTMF_DETECT 68
#define DISCRETE_CODEC_HC_BIT 1

#define CHANNELS 16
#define MAX_CHANNEL 64
#define MAX_PARAM 128
#define PARAM_SIZE 256
#define MAX_CFG 1024
#define MAX_TIMED 64
#define MAX_QUEUE 256
#define MAX_CONTROLS 256

typedef void (*print_cb_t)(const char *str, int len);
typedef void (*tick_cb_t)(int tick_cnt);
typedef void (*status_cb_t)(unsigned short channel, unsigned short status, unsigned short val);
typedef void (*message_cb_t)(unsigned short channel, const char *message, unsigned short direction);
typedef void (*call_id_cb_t)(unsigned short channel, char *call_id, unsigned int max_size, unsigned short method);
typedef void (*void_cb_t)(void);

static print_cb_t print_cb;
static status_cb_t status_cb;
static message_cb_t new_message_cb;
static call_id_cb_t new_call_id_cb;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t print_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t worker;
static volatile int running;
static int fifo_fd = -1;

static unsigned char params[MAX_PARAM][MAX_CHANNEL][PARAM_SIZE];
static struct { char name[128]; char value[PARAM_SIZE]; } cfg[MAX_CFG];
static int cfg_count;
static struct { int event, channel; long long due; } timed[MAX_TIMED];
static int timed_count;
static struct { int status, svalue, channel; } queue[MAX_QUEUE];
static int queue_count;
static struct { int id, val; } controls[MAX_CONTROLS];
static int control_count;
static unsigned char i2c_regs[2][128][256];
static unsigned int call_id_counter, cseq_counter;

static void trace(const char *fmt, ...)
{
    char buf[1024];
    va_list ap;
    va_start(ap, fmt);
    int len = vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    if (len >= (int)sizeof buf) len = sizeof buf - 1;
    pthread_mutex_lock(&print_lock);
    if (print_cb) print_cb(buf, len);
    pthread_mutex_unlock(&print_lock);
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static void set_param_int(int index, int channel, int value);

/* A status that carries a value leaves it in the parameter the application reads. */
static void deliver(int status, int svalue, int channel)
{
    if (channel >= 0 && channel < MAX_CHANNEL) {
        if (status == VCSTAT__EVENT_DTMF_TONE_DETECTED) set_param_int(STAT__DTMF_DETECT, channel, svalue);
        if (status == VCSTAT__RTP_DTMF_RECEIVED) set_param_int(PARM__VOIP_DTMF_RECEIVE_DIGIT, channel, svalue);
        if (status == VCSTAT__VAD_ON || status == VCSTAT__VAD_OFF) set_param_int(STAT__GENERIC_VAD_ACTIVE, channel, status == VCSTAT__VAD_ON);
        if (status == VSTAT_IPBX_REMOTE_DISCONNECT) {
            set_param_int(PARM__API_REMOTE_DISCONNECT, channel, 1);
            set_param_int(PARM__API_HANGUP_STATUS, channel, svalue);
        }
    }
    trace("status 0x%04x svalue 0x%04x channel %d\n", status, svalue, channel);
    if (status_cb) status_cb((unsigned short)channel, (unsigned short)status, (unsigned short)svalue);
}

static void enqueue(int status, int svalue, int channel)
{
    pthread_mutex_lock(&lock);
    if (queue_count < MAX_QUEUE) {
        queue[queue_count].status = status;
        queue[queue_count].svalue = svalue;
        queue[queue_count].channel = channel;
        queue_count++;
    }
    pthread_mutex_unlock(&lock);
}

/* cfg: caller holds lock */
static int cfg_find(const char *name)
{
    for (int i = 0; i < cfg_count; i++)
        if (strcmp(cfg[i].name, name) == 0) return i;
    return -1;
}

static void cfg_set(const char *name, const char *value)
{
    int i = cfg_find(name);
    if (i < 0) {
        if (cfg_count >= MAX_CFG) return;
        i = cfg_count++;
        snprintf(cfg[i].name, sizeof cfg[i].name, "%s", name);
    }
    snprintf(cfg[i].value, sizeof cfg[i].value, "%s", value);
}

static const char *cfg_file(void)
{
    const char *f = getenv("VOCAL_CFG_FILE");
    return f && *f ? f : "vocal.cfg";
}

static int cfg_load(void)
{
    FILE *f = fopen(cfg_file(), "r");
    char line[512];
    if (!f) return -1;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        line[strcspn(line, "\r\n")] = 0;
        eq[1 + strcspn(eq + 1, "\r\n")] = 0;
        cfg_set(line, eq + 1);
    }
    fclose(f);
    return 0;
}

static void set_param_int(int index, int channel, int value)
{
    unsigned short v = (unsigned short)value;
    pthread_mutex_lock(&lock);
    memcpy(params[index][channel], &v, 2);
    pthread_mutex_unlock(&lock);
}

static void new_call_id(int channel, int method, char *out, unsigned int size)
{
    snprintf(out, size, "%u-stand-in@vocal", ++call_id_counter);
    if (new_call_id_cb) new_call_id_cb((unsigned short)channel, out, size, (unsigned short)method);
    out[size - 1] = 0;
}

/* Returns 0, or -1 for a hook flash on a channel that is on hook. */
static int handle_event(int vevent, int channel)
{
    switch (vevent) {
    case VCEVENT__HOOK_FLASH:
        if (!(params[STAT__DISCRETE_CODEC_GPIO][channel][0] & DISCRETE_CODEC_HC_BIT)) {
            trace("hook flash refused: channel %d is on hook\n", channel);
            return -1;
        }
        break;
    case VCEVENT__OFFHOOK:
        set_param_int(STAT__DISCRETE_CODEC_GPIO, channel, DISCRETE_CODEC_HC_BIT);
        deliver(VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED, DEVICE_STATE_ORIGINATE, channel);
        break;
    case VCEVENT__ONHOOK:
        set_param_int(STAT__RADIO_PTT_ACTIVE, channel, 0);
        set_param_int(STAT__DISCRETE_CODEC_GPIO, channel, 0);
        deliver(VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED, DEVICE_STATE_IDLE, channel);
        break;
    case VCEVENT__ANALOG_PTT_ON:
    case VCEVENT__ANALOG_PTT_OFF:
        set_param_int(STAT__RADIO_PTT_ACTIVE, channel, vevent == VCEVENT__ANALOG_PTT_ON);
        deliver(vevent == VCEVENT__ANALOG_PTT_ON ? VSTAT_RADIO_ACTIVE : VSTAT_RADIO_INACTIVE, 0, channel);
        break;
    case VCEVENT__INITIATE_PHONE_CALL: {
        char id[96];
        trace("dialing '%s' on channel %d\n", (char *)params[PARM__API_DIAL_STRING][channel], channel);
        new_call_id(channel, SIP_METHOD_INVITE, id, sizeof id);
        pthread_mutex_lock(&lock);
        snprintf((char *)params[PARM__API_SIP_CALL_ID][channel], PARAM_SIZE, "%s", id);
        pthread_mutex_unlock(&lock);
        deliver(VSTAT_IPBX_CALL_PROGRESSING, CALL_PROGRESS_RINGING, channel);
        break;
    }
    case VCEVENT__DTMF_PARAMETER_UPDATED:
        trace("generating DTMF '%c' on channel %d\n", params[PARM__VOIP_DTMF_GENERATE_DIGIT][channel][0], channel);
        break;
    case VCEVENT__EXECUTE_TGEN_TONE:
    case VCEVENT__STOP_TONE_GENERATOR:
    case VCEVENT__RESET_PHYSICAL_INTERFACE:
    case VCEVENT__SET_IPBX_GAIN:
        break;
    default:
        /* An application-defined event comes back to the application as a status. */
        deliver(vevent, 0, channel);
        break;
    }
    return 0;
}

static void read_fifo(void)
{
    static char buf[4096];
    static size_t used;
    ssize_t n = read(fifo_fd, buf + used, sizeof buf - 1 - used);
    if (n <= 0) return;
    used += n;
    buf[used] = 0;
    char *start = buf, *nl;
    while ((nl = strchr(start, '\n'))) {
        *nl = 0;
        char *end;
        long status = strtol(start, &end, 0);
        if (end != start) {
            long svalue = strtol(end, &end, 0);
            long channel = strtol(end, &end, 0);
            deliver((int)status, (int)svalue, (int)channel);
        }
        start = nl + 1;
    }
    used -= start - buf;
    memmove(buf, start, used);
    if (used == sizeof buf - 1) used = 0;
}

static void *worker_main(void *arg)
{
    (void)arg;
    while (running) {
        if (fifo_fd >= 0) {
            struct pollfd p = { .fd = fifo_fd, .events = POLLIN };
            if (poll(&p, 1, 10) > 0) read_fifo();
        } else {
            usleep(10000);
        }

        /* queued statuses */
        for (;;) {
            int status, svalue, channel;
            pthread_mutex_lock(&lock);
            if (queue_count == 0) { pthread_mutex_unlock(&lock); break; }
            status = queue[0].status; svalue = queue[0].svalue; channel = queue[0].channel;
            memmove(queue, queue + 1, --queue_count * sizeof queue[0]);
            pthread_mutex_unlock(&lock);
            deliver(status, svalue, channel);
        }

        /* timed events */
        for (;;) {
            int vevent = -1, channel = 0;
            long long t = now_ms();
            pthread_mutex_lock(&lock);
            for (int i = 0; i < timed_count; i++) {
                if (timed[i].due <= t) {
                    vevent = timed[i].event; channel = timed[i].channel;
                    timed[i] = timed[--timed_count];
                    break;
                }
            }
            pthread_mutex_unlock(&lock);
            if (vevent < 0) break;
            trace("timed event 0x%04x on channel %d\n", vevent, channel);
            handle_event(vevent, channel);
        }
    }
    return NULL;
}

/* ---- exported API ---- */

int vocal_get_channel_count(void)
{
    return CHANNELS;
}

int vocal_system_startup(int argc, char **argv)
{
    const char *board = getenv("VOCAL_BOARD_ID");
    const char *fifo = getenv("VOCAL_STATUS_FIFO");

    char args[512] = "";
    for (int i = 0, n = 0; i < argc && n < (int)sizeof args; i++) n += snprintf(args + n, sizeof args - n, ", %s", argv[i]);
    trace("vocal_system_startup(%d%s) - Vocal SDK stand-in\n", argc, args);
    if (running) return -1;

    pthread_mutex_lock(&lock);
    cfg_load();
    if (board && *board) cfg_set("system_board_id", board);
    else if (cfg_find("system_board_id") < 0) cfg_set("system_board_id", "1");
    pthread_mutex_unlock(&lock);

    for (int ch = 0; ch < CHANNELS; ch++) {
        char key[64];
        int registered;
        snprintf(key, sizeof key, "%d__voip_provider_1.user_name", ch);
        pthread_mutex_lock(&lock);
        int i = cfg_find(key);
        registered = i >= 0 && cfg[i].value[0];
        pthread_mutex_unlock(&lock);
        enqueue(VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED, DEVICE_STATE_IDLE, ch);
        if (registered) enqueue(VSTAT_IPBX_SIP_REGISTRATION_STATUS, SIP_REGISTER_STATUS__SUCCESS, ch);
    }

    if (fifo && *fifo) {
        if (mkfifo(fifo, 0600) < 0 && errno != EEXIST) trace("cannot create fifo %s\n", fifo);
        fifo_fd = open(fifo, O_RDWR | O_NONBLOCK);
    }
    running = 1;
    pthread_create(&worker, NULL, worker_main, NULL);
    return 0;
}

int vocal_system_shutdown(void)
{
    trace("vocal_system_shutdown()\n");
    if (!running) return -1;
    running = 0;
    pthread_join(worker, NULL);
    if (fifo_fd >= 0) close(fifo_fd);
    fifo_fd = -1;
    pthread_mutex_lock(&lock);
    timed_count = queue_count = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* ATA sample recording: enabling it records (here: one second of silence) into the configured file. */
static void start_ata_recording(void)
{
    char filename[PARAM_SIZE] = "";
    pthread_mutex_lock(&lock);
    int i = cfg_find("ata_sample_record.filename");
    if (i >= 0) snprintf(filename, sizeof filename, "%s", cfg[i].value);
    pthread_mutex_unlock(&lock);

    FILE *f = filename[0] ? fopen(filename, "wb") : NULL;
    if (!f) {
        trace("ata sample recording: cannot write '%s'\n", filename);
        return;
    }
    static const unsigned char silence[8000];
    fwrite(silence, 1, sizeof silence, f);
    fclose(f);
    trace("ata sample recording into '%s'\n", filename);
}

int vocal_set_cfg_parameter(const char *name, const char *value)
{
    trace("vocal_set_cfg_parameter(%s, %s)\n", name, value);
    pthread_mutex_lock(&lock);
    cfg_set(name, value);
    pthread_mutex_unlock(&lock);
    if (strcmp(name, "ata_sample_record.enable") == 0 && strcmp(value, "1") == 0) start_ata_recording();
    return 0;
}

int vocal_get_cfg_parameter(const char *name, char *value, int length)
{
    pthread_mutex_lock(&lock);
    int i = cfg_find(name);
    if (length > 0) snprintf(value, length, "%s", i >= 0 ? cfg[i].value : "");
    pthread_mutex_unlock(&lock);
    trace("vocal_get_cfg_parameter(%s) = %s\n", name, length > 0 ? value : "");
    return i >= 0 ? 0 : -1;
}

int vocal_save_config_file(void)
{
    FILE *f = fopen(cfg_file(), "w");
    trace("vocal_save_config_file() - %s\n", cfg_file());
    if (!f) return -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < cfg_count; i++) fprintf(f, "%s=%s\n", cfg[i].name, cfg[i].value);
    pthread_mutex_unlock(&lock);
    fclose(f);
    return 0;
}

int vocal_reload_config_file(void)
{
    trace("vocal_reload_config_file() - %s\n", cfg_file());
    pthread_mutex_lock(&lock);
    int res = cfg_load();
    pthread_mutex_unlock(&lock);
    return res;
}

/* type8: length in bytes, else in 16-bit words */
int vocal_set_parameter(int index, const void *val, int length, unsigned short channel, unsigned short type8)
{
    int size = type8 ? length : length * 2;
    if (index < 0 || index >= MAX_PARAM || channel >= MAX_CHANNEL || size < 0 || size > PARAM_SIZE) return -1;
    pthread_mutex_lock(&lock);
    memset(params[index][channel], 0, PARAM_SIZE);
    memcpy(params[index][channel], val, size);
    pthread_mutex_unlock(&lock);
    if (type8) trace("vocal_set_parameter(%d, '%s', %d)\n", index, (const char *)params[index][channel], channel);
    else trace("vocal_set_parameter(%d, %d, %d)\n", index, (short)*(unsigned short *)params[index][channel], channel);
    return 0;
}

int vocal_get_parameter(int index, void *val, int length, unsigned short channel, unsigned short type8)
{
    int size = type8 ? length : length * 2;
    if (size <= 0) return -1;
    memset(val, 0, size);
    if (index < 0 || index >= MAX_PARAM || channel >= MAX_CHANNEL || size > PARAM_SIZE) return -1;
    pthread_mutex_lock(&lock);
    memcpy(val, params[index][channel], size);
    if (type8) ((char *)val)[size - 1] = 0;
    pthread_mutex_unlock(&lock);
    trace("vocal_get_parameter(%d, %d)\n", index, channel);
    return 0;
}

int vocal_set_event(unsigned short evt, unsigned short channel)
{
    trace("vocal_set_event(0x%04x, %d)\n", evt, channel);
    return channel < MAX_CHANNEL ? handle_event(evt, channel) : -1;
}

int vocal_set_event_on_timeout(unsigned short vevent, unsigned short channel, unsigned short timeout)
{
    trace("vocal_set_event_on_timeout(0x%04x, %d, %d)\n", vevent, channel, timeout);
    pthread_mutex_lock(&lock);
    int ok = timed_count < MAX_TIMED;
    if (ok) {
        timed[timed_count].event = vevent;
        timed[timed_count].channel = channel;
        timed[timed_count].due = now_ms() + timeout * 10LL; /* 10 ms timer ticks */
        timed_count++;
    }
    pthread_mutex_unlock(&lock);
    return ok ? 0 : -1;
}

int vocal_cancel_timed_event(unsigned short vevent, unsigned short channel)
{
    trace("vocal_cancel_timed_event(0x%04x, %d)\n", vevent, channel);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < timed_count; i++)
        if (timed[i].event == vevent && timed[i].channel == channel) timed[i--] = timed[--timed_count];
    pthread_mutex_unlock(&lock);
    return 0;
}

int vocal_report_status(unsigned short vstatus, unsigned short svalue, unsigned short channel)
{
    deliver(vstatus, svalue, channel);
    return 0;
}

int vocal_snd_set_audio_device_control(unsigned short control)
{
    trace("vocal_snd_set_audio_device_control(%d)\n", control);
    return control;
}

int vocal_snd_get_audio_state(void)
{
    trace("vocal_snd_get_audio_state()\n");
    return 0;
}

int vocal_voipapi_message_send(const char *uri, const char *message, unsigned short in_dialog,
                               unsigned short channel, char *call_id, unsigned int *cseq, int messagetype)
{
    trace("vocal_voipapi_message_send(%s, '%s', %d, %d, %d)\n", uri, message, in_dialog, channel, messagetype);
    new_call_id(channel, messagetype, call_id, 96);
    *cseq = ++cseq_counter;
    if (new_message_cb) new_message_cb(channel, message, SIP_MESSAGE_DIR_SEND);
    return 0;
}

int vocal_voipapi_ip_address_changed(const char *address, unsigned int scope_id, unsigned short force)
{
    trace("vocal_voipapi_ip_address_changed(%s, %u, %d)\n", address, scope_id, force);
    return 0;
}

int vocal_voipapi_start_radio_control(unsigned short channel, unsigned short mode)
{
    trace("vocal_voipapi_start_radio_control(%d, %d)\n", channel, mode);
    return 0;
}

int vocal_voipapi_stop_radio_control(unsigned short channel)
{
    trace("vocal_voipapi_stop_radio_control(%d)\n", channel);
    return 0;
}

/* reg < 0: read from register 0 on */
int vocal_voipapi_i2c_read8(int bus, int addr, int reg, unsigned char *buf, int buflen)
{
    trace("vocal_voipapi_i2c_read8(%d, 0x%02x, %d, %d)\n", bus, addr, reg, buflen);
    for (int i = 0; i < buflen; i++) buf[i] = i2c_regs[bus & 1][addr & 0x7f][((reg < 0 ? 0 : reg) + i) & 0xff];
    return 0;
}

int vocal_voipapi_i2c_write8(int bus, int addr, int reg, const unsigned char *buf, int buflen)
{
    trace("vocal_voipapi_i2c_write8(%d, 0x%02x, %d, %d)\n", bus, addr, reg, buflen);
    for (int i = 0; i < buflen; i++) i2c_regs[bus & 1][addr & 0x7f][((reg < 0 ? 0 : reg) + i) & 0xff] = buf[i];
    return 0;
}

int vocal_voipapi_clear_all_hw_audio_routes(void)
{
    trace("vocal_voipapi_clear_all_hw_audio_routes()\n");
    return 0;
}

int vocal_voipapi_add_hw_audio_route(int input, int output)
{
    trace("vocal_voipapi_add_hw_audio_route(%d, %d)\n", input, output);
    return 0;
}

int vocal_voipapi_set_hw_gain(int id, int val)
{
    trace("vocal_voipapi_set_hw_gain(%d, %d)\n", id, val);
    return 0;
}

int vocal_voipapi_set_hw_control(int id, int val)
{
    trace("vocal_voipapi_set_hw_control(%d, %d)\n", id, val);
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < control_count && controls[i].id != id) i++;
    if (i == control_count && control_count < MAX_CONTROLS) controls[control_count++].id = id;
    if (i < control_count) controls[i].val = val;
    pthread_mutex_unlock(&lock);
    return 0;
}

int vocal_voipapi_get_hw_control(int id, int *pval)
{
    *pval = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < control_count; i++)
        if (controls[i].id == id) *pval = controls[i].val;
    pthread_mutex_unlock(&lock);
    trace("vocal_voipapi_get_hw_control(%d) = %d\n", id, *pval);
    return 0;
}

int vocal_voipapi_set_led(int id, int index, int val)
{
    trace("vocal_voipapi_set_led(%d, %d, %d)\n", id, index, val);
    return 0;
}

int vocal_voipapi_conference_clear_all(void)
{
    trace("vocal_voipapi_conference_clear_all()\n");
    return 0;
}

int vocal_voipapi_conference_add_port(unsigned short port_a, unsigned short port_b)
{
    trace("vocal_voipapi_conference_add_port(%d, %d)\n", port_a, port_b);
    return 0;
}

int vocal_voipapi_conference_remove_port(unsigned short port_a, unsigned short port_b)
{
    trace("vocal_voipapi_conference_remove_port(%d, %d)\n", port_a, port_b);
    return 0;
}

int vocal_voipapi_lcd_startup(int orientation, int cursor)
{
    trace("vocal_voipapi_lcd_startup(%d, %d)\n", orientation, cursor);
    return 0;
}

int vocal_voipapi_lcd_get_size(int *prows, int *pcols)
{
    *prows = 4;
    *pcols = 20;
    trace("vocal_voipapi_lcd_get_size() = %d x %d\n", *prows, *pcols);
    return 0;
}

int vocal_voipapi_lcd_clear(void)
{
    trace("vocal_voipapi_lcd_clear()\n");
    return 0;
}

int vocal_voipapi_lcd_set_cursor_pos(int row, int col)
{
    trace("vocal_voipapi_lcd_set_cursor_pos(%d, %d)\n", row, col);
    return 0;
}

int vocal_voipapi_lcd_print(const char *message)
{
    trace("vocal_voipapi_lcd_print('%s')\n", message);
    return 0;
}

int vocal_voipapi_lcd_shutdown(void)
{
    trace("vocal_voipapi_lcd_shutdown()\n");
    return 0;
}

int vocal_voipapi_set_tone_parameters(unsigned short channel, const char *pstr)
{
    trace("vocal_voipapi_set_tone_parameters(%d, '%s')\n", channel, pstr);
    return 0;
}

int vocal_voipapi_start_tone_detector(unsigned short channel, unsigned short num_tones, short slew_rate, const short *coef)
{
    char tones[512] = "";
    for (int i = 0, n = 0; i < num_tones && n < (int)sizeof tones; i++)
        n += snprintf(tones + n, sizeof tones - n, " [%d Hz mask 0x%x]", (coef[i * 7] * 8000 + 0x8000) / 0x10000, (unsigned short)coef[i * 7 + 6]);
    trace("vocal_voipapi_start_tone_detector(%d, %d, %d)%s\n", channel, num_tones, slew_rate, tones);
    return 0;
}

int vocal_voipapi_stop_tone_detector(unsigned short channel)
{
    trace("vocal_voipapi_stop_tone_detector(%d)\n", channel);
    return 0;
}

int vocal_voipapi_start_notch_filter(unsigned short channel, int stage_count, int frequency, int q, int direction)
{
    trace("vocal_voipapi_start_notch_filter(%d, %d, %d, %d, %d)\n", channel, stage_count, frequency, q, direction);
    return 0;
}

int vocal_voipapi_stop_notch_filter(unsigned short channel, int direction)
{
    trace("vocal_voipapi_stop_notch_filter(%d, %d)\n", channel, direction);
    return 0;
}

int vocal_voipapi_start_call_progress_tone_detector(unsigned short channel, unsigned short detect_mask)
{
    trace("vocal_voipapi_start_call_progress_tone_detector(%d, 0x%04x)\n", channel, detect_mask);
    return 0;
}

int vocal_voipapi_stop_call_progress_tone_detector(unsigned short channel)
{
    trace("vocal_voipapi_stop_call_progress_tone_detector(%d)\n", channel);
    return 0;
}

int vocal_set_formatted_print_routine_callback(print_cb_t cb)
{
    pthread_mutex_lock(&print_lock);
    print_cb = cb;
    pthread_mutex_unlock(&print_lock);
    return 0;
}

int vocal_set_timer_tick_callback(tick_cb_t cb) { (void)cb; return 0; }
int vocal_set_report_status_callback(status_cb_t cb) { status_cb = cb; return 0; }
int vocal_set_message_receive_callback(void *cb) { (void)cb; return 0; }
int vocal_set_message_response_callback(void *cb) { (void)cb; return 0; }
int vocal_set_sip_new_message_callback(message_cb_t cb) { new_message_cb = cb; return 0; }
int vocal_set_sip_new_call_id_callback(call_id_cb_t cb) { new_call_id_cb = cb; return 0; }
int vocal_set_sip_new_call_callback(void *cb) { (void)cb; return 0; }
int vocal_set_sip_tcp_disconnect_callback(void *cb) { (void)cb; return 0; }
int vocal_set_config_override_callback(void_cb_t cb) { (void)cb; return 0; }
int vocal_set_random_bits_callback(void *cb) { (void)cb; return 0; }
