#!/bin/sh
# 替身：BIMSNet媒体服务器。在回环端口上向每个连接发送同一个媒体文件(容器数据)，由Debian的socat完成。
# 用法：bimsnet_server.sh 媒体文件 端口        播放：bimsnet://127.0.0.1:端口
exec socat -U TCP-LISTEN:"$2",bind=127.0.0.1,reuseaddr,fork OPEN:"$1"
