/* 替身：音频播放器SDK(AudioPlayII)及其声音设备。
 * 本机没有声卡：播放线程按采样率的节奏每帧调用一次填充回调，
 * 环境变量BIMS_AUDIO_OUT指定文件时，把收到的每一帧PCM追加写入该文件。 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef struct { int format_samples, frame_samples, nb_channel, rate_samples; } AudioParam;
typedef void (*FillPCMData)(void *pcm_buff, int buff_size, int *frame_size, void *user_data);

typedef struct {
    pthread_t thread;
    volatile int running;
    AudioParam param;
    FillPCMData callback;
    void *user_data;
} AudioPlayer;

void *CreateAudioPlayerII(void)
{
    return calloc(1, sizeof(AudioPlayer));
}

static void *play_thread(void *arg)
{
    AudioPlayer *player = arg;
    int buff_size = player->param.frame_samples * player->param.nb_channel * player->param.format_samples / 8;
    long frame_ns = 1000000000L * player->param.frame_samples / player->param.rate_samples;
    char *buff = malloc(buff_size);
    const char *path = getenv("BIMS_AUDIO_OUT");
    FILE *out = path ? fopen(path, "ab") : NULL;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (player->running) {
        int frame_size = buff_size;
        player->callback(buff, buff_size, &frame_size, player->user_data);
        if (out && frame_size > 0) {
            fwrite(buff, 1, frame_size, out);
            fflush(out);
        }
        next.tv_nsec += frame_ns;
        next.tv_sec += next.tv_nsec / 1000000000L;
        next.tv_nsec %= 1000000000L;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    if (out)
        fclose(out);
    free(buff);
    return NULL;
}

int StartAudioPlayerII(AudioPlayer *player, AudioParam param, FillPCMData callback, void *user_data)
{
    if (!player || player->running || param.rate_samples <= 0)
        return -1;
    player->param = param;
    player->callback = callback;
    player->user_data = user_data;
    player->running = 1;
    if (pthread_create(&player->thread, NULL, play_thread, player)) {
        player->running = 0;
        return -1;
    }
    return 0;
}

int StopAudioPlayerII(AudioPlayer *player)
{
    if (!player || !player->running)
        return -1;
    player->running = 0;
    pthread_join(player->thread, NULL);
    return 0;
}

int DestroyAudioPlayerII(AudioPlayer *player)
{
    StopAudioPlayerII(player);
    free(player);
    return 0;
}
