/* 替身：非Windows主机上user32的SetParent。此处无窗口可改挂，直接返回，让双击全屏切换继续执行。 */
void *SetParent(void *child, void *new_parent)
{
    (void)child;
    return new_parent;
}
