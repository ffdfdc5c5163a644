// Stand-in for Emgu.CV: the native side, which hands each call on to OpenCV (core, imgproc).
// Images arrive as Arr records over pinned managed storage and are wrapped as cv::Mat without copying.
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>
#include <vector>

struct Arr
{
    void* data;
    int rows;
    int cols;
    int type;
};

typedef void (*Sink)(const int* xy, int count);

static cv::Mat M(const Arr& a)
{
    return cv::Mat(a.rows, a.cols, a.type, a.data);
}

static cv::Scalar S(const double* v)
{
    return cv::Scalar(v[0], v[1], v[2], v[3]);
}

static void Send(const std::vector<cv::Point>& p, Sink sink)
{
    sink(p.empty() ? nullptr : &p[0].x, (int)p.size());
}

extern "C"
{
double shim_convert(const Arr* a)
{
    cv::Mat s = M(a[0]), d = M(a[1]), t = s;
    if (s.channels() != d.channels())
    {
        cv::cvtColor(s, t, s.channels() == 3 ? cv::COLOR_BGR2GRAY : cv::COLOR_GRAY2BGR);
    }
    t.convertTo(d, d.type());
    return 0;
}

double shim_copy_roi(const Arr* a, int x, int y)
{
    M(a[0])(cv::Rect(x, y, a[1].cols, a[1].rows)).copyTo(M(a[1]));
    return 0;
}

double shim_not(const Arr* a)
{
    cv::bitwise_not(M(a[0]), M(a[1]));
    return 0;
}

double shim_gauss(const Arr* a, int k)
{
    cv::GaussianBlur(M(a[0]), M(a[1]), cv::Size(k, k), 0);
    return 0;
}

double shim_canny(const Arr* a, double t1, double t2)
{
    cv::Canny(M(a[0]), M(a[1]), t1, t2);
    return 0;
}

double shim_hough(const Arr* a, double rho, double theta, int threshold, double minLength, double maxGap, Sink sink)
{
    std::vector<cv::Vec4i> lines;
    cv::HoughLinesP(M(a[0]), lines, rho, theta, threshold, minLength, maxGap);
    sink(lines.empty() ? nullptr : &lines[0][0], (int)lines.size() * 2);
    return 0;
}

double shim_mean_sdv(const Arr* a, double* mean, double* sdv)
{
    cv::Scalar m, s;
    cv::meanStdDev(M(a[0]), m, s);
    for (int i = 0; i < 4; i++)
    {
        mean[i] = m[i];
        sdv[i] = s[i];
    }
    return 0;
}

double shim_scale(const Arr* a, double s)
{
    cv::Mat m = M(a[0]);
    m.convertTo(m, -1, s);
    return 0;
}

double shim_morph(const Arr* a, int op, int ax, int ay, int iterations, int border, const double* value)
{
    cv::Mat m = M(a[0]);
    cv::morphologyEx(m, m, op, M(a[1]), cv::Point(ax, ay), iterations, border, S(value));
    return 0;
}

double shim_warp_rotate(const Arr* a, double angle, const double* background)
{
    cv::Mat s = M(a[0]);
    cv::Mat r = cv::getRotationMatrix2D(cv::Point2f(s.cols / 2.0f, s.rows / 2.0f), angle, 1.0);
    cv::warpAffine(s, M(a[1]), r, s.size(), cv::INTER_LINEAR, cv::BORDER_CONSTANT, S(background));
    return 0;
}

double shim_threshold(const Arr* a, double t, double max, int type)
{
    return cv::threshold(M(a[0]), M(a[1]), t, max, type);
}

double shim_count_nonzero(const Arr* a)
{
    return cv::countNonZero(M(a[0]));
}

double shim_find_contours(const Arr* a, int mode, int method, Sink sink)
{
    std::vector<std::vector<cv::Point>> contours;
    cv::findContours(M(a[0]), contours, mode, method);
    for (const auto& c : contours)
    {
        Send(c, sink);
    }
    return 0;
}

double shim_contour_area(const Arr* a, int oriented)
{
    return cv::contourArea(M(a[0]), oriented != 0);
}

double shim_arc_length(const Arr* a, int closed)
{
    return cv::arcLength(M(a[0]), closed != 0);
}

double shim_approx_poly(const Arr* a, double epsilon, int closed, Sink sink)
{
    std::vector<cv::Point> p;
    cv::approxPolyDP(M(a[0]), p, epsilon, closed != 0);
    Send(p, sink);
    return 0;
}

double shim_bounding_rect(const Arr* a, int* r)
{
    cv::Rect b = cv::boundingRect(M(a[0]));
    r[0] = b.x;
    r[1] = b.y;
    r[2] = b.width;
    r[3] = b.height;
    return 0;
}

double shim_is_convex(const Arr* a)
{
    return cv::isContourConvex(M(a[0]));
}

double shim_kernel(const Arr* a, int shape, int ax, int ay)
{
    cv::getStructuringElement(shape, cv::Size(a[0].cols, a[0].rows), cv::Point(ax, ay)).copyTo(M(a[0]));
    return 0;
}

double shim_rotate(const Arr* a, int code)
{
    cv::rotate(M(a[0]), M(a[1]), code);
    return 0;
}

double shim_pow(const Arr* a, double p)
{
    cv::pow(M(a[0]), p, M(a[1]));
    return 0;
}

double shim_draw(const Arr* a, int line, int x1, int y1, int x2, int y2, const double* color, int thickness)
{
    cv::Mat m = M(a[0]);
    if (line)
    {
        cv::line(m, cv::Point(x1, y1), cv::Point(x2, y2), S(color), thickness);
    }
    else
    {
        cv::rectangle(m, cv::Rect(x1, y1, x2, y2), S(color), thickness);
    }
    return 0;
}

double shim_put_text(const Arr* a, const char* text, int x, int y, int font, double scale, const double* color, int thickness)
{
    cv::putText(M(a[0]), text, cv::Point(x, y), font, scale, S(color), thickness);
    return 0;
}

double shim_text_size(const char* text, int font, double scale, int thickness, int* r)
{
    cv::Size s = cv::getTextSize(text, font, scale, thickness, &r[2]);
    r[0] = s.width;
    r[1] = s.height;
    return 0;
}
}
