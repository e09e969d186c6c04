/*
 * Turns arrow or A/D key presses and horizontal mouse drags into lane steps of -1 or +1, which are
 * sent through OnDeltaLane.
 */
using UnityEngine;
using System;

public class SwipeLaneInput : MonoBehaviour
{
    public Action<int> OnDeltaLane; // -1 (влево) или +1 (вправо)
    Vector2 start;
    bool swiping = false;

    void Update()
    {
        // клавиатура
        int dir = 0;
        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A)) dir = -1;
        // If both directions are pressed in the same frame, right wins because it is checked last.
        if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D)) dir = 1;
        if (dir != 0) OnDeltaLane?.Invoke(dir);

        // мышь/тач свайп (простой порог)
        if (Input.GetMouseButtonDown(0)) { start = Input.mousePosition; swiping = true; }
        if (Input.GetMouseButtonUp(0) && swiping)
        {
            Vector2 end = Input.mousePosition; swiping = false;
            float dx = end.x - start.x;
            // Only horizontal travel above 40 pixels counts as a swipe, and vertical movement is
            // ignored.
            if (Mathf.Abs(dx) > 40f) OnDeltaLane?.Invoke(dx > 0 ? 1 : -1);
        }
    }
}
