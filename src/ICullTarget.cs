namespace FenneLor;

/// a draw that FrameCulling culls on the worker threads each frame: Prepare gives the chunk
/// count, Run culls one chunk, and Upload hands the result to the draw
internal interface ICullTarget {
    bool Alive { get; }
    int LastDrawn { get; }
    int Prepare(View view);
    void Run(int chunk);
    void Upload();
}
