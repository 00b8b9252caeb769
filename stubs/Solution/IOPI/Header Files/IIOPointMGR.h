#pragma once

namespace IOPI
{
    class IIOPointMGR
    {
    public:
        virtual int getIOPoint(int aIndex) = 0;
    };
}
